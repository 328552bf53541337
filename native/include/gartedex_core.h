/*
 * gartedex_core: lossless JPEG <-> JPEG XL batches on worker threads.
 *
 * The C ABI that src/Native/NativeCore.cs declares: cdecl, fixed-width integers, enums passed as
 * 32-bit values, a one-byte bool and UTF-8 strings (the chip name in the ANSI code page on
 * Windows).
 */
#ifndef GARTEDEX_CORE_H
#define GARTEDEX_CORE_H

#include <stdbool.h>
#include <stdint.h>

#if defined(_WIN32)
#define QT_CALL __cdecl
#if defined(GARTEDEX_CORE_BUILD)
#define QT_API __declspec(dllexport)
#else
#define QT_API __declspec(dllimport)
#endif
#else
#define QT_CALL
#define QT_API __attribute__((visibility("default")))
#endif

#ifdef __cplusplus
extern "C" {
#endif

/* NativeCore.ConversionMode */
typedef enum QtConversionMode {
    QT_MODE_JPEG_TO_JXL = 0, /* the app's ShrinkJpeg */
    QT_MODE_JXL_TO_JPEG = 1,
} QtConversionMode;

/* NativeCore.QTTaskStatus */
typedef enum QtTaskStatus {
    QT_STATUS_PENDING = 0,
    QT_STATUS_PROCESSING = 1,
    QT_STATUS_VERIFYING = 2,
    QT_STATUS_COMPLETED = 3,
    QT_STATUS_FAILED = 4,
    QT_STATUS_SKIPPED = 5,
} QtTaskStatus;

/* NativeCore.HardwareInfo: three int32, then a NUL-terminated name in 128 bytes. */
typedef struct QtHardwareInfo {
    int32_t total_cores;
    int32_t performance_cores;
    int32_t efficiency_cores;
    char chip_name[128];
} QtHardwareInfo;

/*
 * Called on worker threads. task_id is the file's index in the list given to qt_start_batch;
 * error_msg is a short text on QT_STATUS_FAILED and "" otherwise, valid only during the call.
 */
typedef void(QT_CALL *QtProgressCallback)(int64_t task_id, QtTaskStatus status, float progress,
                                          int64_t saved_bytes, const char *error_msg,
                                          void *user_data);

/* Logical core count, performance/efficiency split where the system tells it, and CPU name. */
QT_API QtHardwareInfo QT_CALL qt_detect_hardware(void);

/*
 * Copies the list and returns at once; at most `concurrency` threads convert the files. Each file
 * reports Processing, then (with verify_lossless) Verifying, then exactly one of Completed,
 * Failed or Skipped. `effort` is libjxl's effort, 1 to 9.
 */
QT_API void QT_CALL qt_start_batch(const char **files, int32_t file_count, QtConversionMode mode,
                                   int32_t concurrency, int32_t effort, bool verify_lossless,
                                   QtProgressCallback callback, void *user_data);

/*
 * Stops every running batch and returns once all of its workers have ended. Files not begun are
 * left alone; a file in progress is abandoned and its output removed. Stopped files get no
 * further callback.
 */
QT_API void QT_CALL qt_cancel_batch(void);

#ifdef __cplusplus
}
#endif

#endif /* GARTEDEX_CORE_H */
