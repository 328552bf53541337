// gartedex_core: lossless JPEG -> JPEG XL transcoding (keeping the JPEG reconstruction data) and
// the byte-exact way back, run as batches on worker threads. See include/gartedex_core.h.

#include "gartedex_core.h"

#include <jxl/decode.h>
#include <jxl/encode.h>

#include <algorithm>
#include <atomic>
#include <cstdio>
#include <cstring>
#include <exception>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <vector>

#if defined(_WIN32)
#define WIN32_LEAN_AND_MEAN
#ifndef NOMINMAX
#define NOMINMAX
#endif
#include <windows.h>
#else
#include <sched.h>
#include <fstream>
#endif

namespace {

using Bytes = std::vector<uint8_t>;

struct Batch {
    std::vector<std::string> files;
    QtConversionMode mode;
    int effort;
    bool verify;
    QtProgressCallback callback;
    void *user_data;
    std::atomic<size_t> next{0};
    std::atomic<bool> cancelled{false};
    std::vector<std::thread> workers;
};

// Never destroyed: a joinable std::thread destroyed at process exit would terminate the process.
std::mutex &BatchesLock() {
    static auto *lock = new std::mutex();
    return *lock;
}
std::vector<std::unique_ptr<Batch>> &Batches() {
    static auto *batches = new std::vector<std::unique_ptr<Batch>>();
    return *batches;
}

// Raised inside a conversion when the batch is cancelled, so the worker drops the file silently.
struct Cancelled {};

// ---- files ------------------------------------------------------------------------------------

#if defined(_WIN32)
// The marshaller hands paths over in UTF-8, so they are widened from it.
std::wstring Wide(const std::string &path) {
    int n = MultiByteToWideChar(CP_UTF8, 0, path.c_str(), -1, nullptr, 0);
    std::wstring wide(n > 0 ? n : 1, L'\0');
    MultiByteToWideChar(CP_UTF8, 0, path.c_str(), -1, &wide[0], n);
    return wide;
}
FILE *Open(const std::string &path, const wchar_t *mode) { return _wfopen(Wide(path).c_str(), mode); }
void Remove(const std::string &path) { _wremove(Wide(path).c_str()); }
#define QT_MODE(m) L##m
#else
FILE *Open(const std::string &path, const char *mode) { return std::fopen(path.c_str(), mode); }
void Remove(const std::string &path) { std::remove(path.c_str()); }
#define QT_MODE(m) m
#endif

bool Exists(const std::string &path) {
    FILE *f = Open(path, QT_MODE("rb"));
    if (f == nullptr) return false;
    std::fclose(f);
    return true;
}

bool ReadFile(const std::string &path, Bytes &out) {
    FILE *f = Open(path, QT_MODE("rb"));
    if (f == nullptr) return false;
    out.clear();
    uint8_t chunk[1 << 16];
    size_t n;
    while ((n = std::fread(chunk, 1, sizeof chunk, f)) > 0) out.insert(out.end(), chunk, chunk + n);
    bool ok = std::ferror(f) == 0;
    std::fclose(f);
    return ok;
}

enum class WriteResult { Ok, Exists, Error };

// "x" creates the file only when it does not exist yet, so a destination is never overwritten.
WriteResult WriteNewFile(const std::string &path, const Bytes &data) {
    FILE *f = Open(path, QT_MODE("wbx"));
    if (f == nullptr) return Exists(path) ? WriteResult::Exists : WriteResult::Error;
    bool ok = std::fwrite(data.data(), 1, data.size(), f) == data.size();
    ok = (std::fclose(f) == 0) && ok;
    if (!ok) Remove(path);
    return ok ? WriteResult::Ok : WriteResult::Error;
}

// name.jpg / name.jpeg -> name.jxl and name.jxl -> name.jpg, beside the source.
std::string Destination(const std::string &source, QtConversionMode mode) {
    size_t slash = source.find_last_of("/\\");
    size_t dot = source.find_last_of('.');
    std::string stem = (dot != std::string::npos && (slash == std::string::npos || dot > slash))
                           ? source.substr(0, dot)
                           : source;
    return stem + (mode == QT_MODE_JPEG_TO_JXL ? ".jxl" : ".jpg");
}

// ---- libjxl -----------------------------------------------------------------------------------

// A sequential runner for libjxl that aborts the encode or decode once the batch is cancelled.
JxlParallelRetCode CancellableRunner(void *runner_opaque, void *jpegxl_opaque,
                                     JxlParallelRunInit init, JxlParallelRunFunction func,
                                     uint32_t start_range, uint32_t end_range) {
    auto *cancelled = static_cast<std::atomic<bool> *>(runner_opaque);
    if (cancelled->load()) return -1;
    JxlParallelRetCode rc = init(jpegxl_opaque, 1);
    if (rc != 0) return rc;
    for (uint32_t i = start_range; i < end_range; ++i) {
        if (cancelled->load()) return -1;
        func(jpegxl_opaque, i, 0);
    }
    return 0;
}

// Lossless JPEG transcode into a JXL container that keeps the JPEG reconstruction data.
// Returns an error text, or "" on success.
std::string EncodeJpeg(const Bytes &jpeg, int effort, Batch &batch, Bytes &jxl) {
    std::unique_ptr<JxlEncoder, void (*)(JxlEncoder *)> enc(JxlEncoderCreate(nullptr),
                                                             JxlEncoderDestroy);
    if (!enc) return "out of memory";
    JxlEncoderSetParallelRunner(enc.get(), CancellableRunner, &batch.cancelled);
    JxlEncoderUseContainer(enc.get(), JXL_TRUE);
    JxlEncoderStoreJPEGMetadata(enc.get(), JXL_TRUE);
    JxlEncoderFrameSettings *settings = JxlEncoderFrameSettingsCreate(enc.get(), nullptr);
    JxlEncoderFrameSettingsSetOption(settings, JXL_ENC_FRAME_SETTING_EFFORT, effort);
    if (JxlEncoderAddJPEGFrame(settings, jpeg.data(), jpeg.size()) != JXL_ENC_SUCCESS) {
        if (batch.cancelled.load()) throw Cancelled{};
        return "this JPEG cannot be transcoded losslessly";
    }
    JxlEncoderCloseInput(enc.get());

    jxl.resize(std::max<size_t>(jpeg.size() / 2, 4096));
    uint8_t *next = jxl.data();
    size_t avail = jxl.size();
    JxlEncoderStatus status;
    while ((status = JxlEncoderProcessOutput(enc.get(), &next, &avail)) ==
           JXL_ENC_NEED_MORE_OUTPUT) {
        if (batch.cancelled.load()) throw Cancelled{};
        size_t used = next - jxl.data();
        jxl.resize(jxl.size() * 2);
        next = jxl.data() + used;
        avail = jxl.size() - used;
    }
    if (batch.cancelled.load()) throw Cancelled{};
    if (status != JXL_ENC_SUCCESS) return "JPEG XL encoding failed";
    jxl.resize(next - jxl.data());
    return "";
}

// Rebuilds the original JPEG from a JXL file's reconstruction data.
// Returns an error text, or "" on success.
std::string DecodeToJpeg(const Bytes &jxl, Batch &batch, Bytes &jpeg) {
    JxlSignature signature = JxlSignatureCheck(jxl.data(), jxl.size());
    if (signature != JXL_SIG_CODESTREAM && signature != JXL_SIG_CONTAINER)
        return "not a JPEG XL file";
    std::unique_ptr<JxlDecoder, void (*)(JxlDecoder *)> dec(JxlDecoderCreate(nullptr),
                                                             JxlDecoderDestroy);
    if (!dec) return "out of memory";
    JxlDecoderSetParallelRunner(dec.get(), CancellableRunner, &batch.cancelled);
    JxlDecoderSubscribeEvents(dec.get(), JXL_DEC_JPEG_RECONSTRUCTION | JXL_DEC_FULL_IMAGE);
    JxlDecoderSetInput(dec.get(), jxl.data(), jxl.size());
    JxlDecoderCloseInput(dec.get());

    bool reconstructing = false;
    for (;;) {
        JxlDecoderStatus status = JxlDecoderProcessInput(dec.get());
        if (batch.cancelled.load()) throw Cancelled{};
        switch (status) {
        case JXL_DEC_JPEG_RECONSTRUCTION:
            reconstructing = true;
            jpeg.resize(std::max<size_t>(jxl.size() * 2, 4096));
            JxlDecoderSetJPEGBuffer(dec.get(), jpeg.data(), jpeg.size());
            break;
        case JXL_DEC_JPEG_NEED_MORE_OUTPUT: {
            size_t used = jpeg.size() - JxlDecoderReleaseJPEGBuffer(dec.get());
            jpeg.resize(jpeg.size() * 2);
            JxlDecoderSetJPEGBuffer(dec.get(), jpeg.data() + used, jpeg.size() - used);
            break;
        }
        case JXL_DEC_NEED_IMAGE_OUT_BUFFER:
            // Only asked for when there is no JPEG to rebuild.
            return "the JPEG XL file holds no JPEG reconstruction data";
        case JXL_DEC_FULL_IMAGE:
            if (!reconstructing) return "the JPEG XL file holds no JPEG reconstruction data";
            jpeg.resize(jpeg.size() - JxlDecoderReleaseJPEGBuffer(dec.get()));
            return "";
        case JXL_DEC_SUCCESS:
            return reconstructing ? "" : "the JPEG XL file holds no JPEG reconstruction data";
        case JXL_DEC_NEED_MORE_INPUT:
            return "the JPEG XL file is truncated";
        default:
            return "the JPEG XL file is damaged";
        }
    }
}

// ---- one file ---------------------------------------------------------------------------------

void Report(Batch &batch, size_t index, QtTaskStatus status, float progress, int64_t saved = 0,
            const std::string &error = "") {
    if (batch.cancelled.load()) throw Cancelled{};
    batch.callback(static_cast<int64_t>(index), status, progress, saved, error.c_str(),
                   batch.user_data);
}

void ConvertFile(Batch &batch, size_t index) {
    const std::string &source = batch.files[index];
    const std::string dest = Destination(source, batch.mode);
    bool shrink = batch.mode == QT_MODE_JPEG_TO_JXL;
    bool wrote = false;
    try {
        Report(batch, index, QT_STATUS_PROCESSING, 0.0f);
        if (Exists(dest)) {
            Report(batch, index, QT_STATUS_SKIPPED, 1.0f);
            return;
        }
        Bytes input;
        if (!ReadFile(source, input)) {
            Report(batch, index, QT_STATUS_FAILED, 0.0f, 0, "cannot read the file");
            return;
        }
        Report(batch, index, QT_STATUS_PROCESSING, 0.1f);

        // The original JPEG: the source itself when shrinking, rebuilt from it when restoring.
        Bytes jpeg, output;
        std::string error;
        if (shrink) {
            if (input.size() < 3 || input[0] != 0xFF || input[1] != 0xD8 || input[2] != 0xFF)
                error = "not a JPEG file";
            else
                error = EncodeJpeg(input, batch.effort, batch, output);
        } else {
            error = DecodeToJpeg(input, batch, output);
        }
        if (!error.empty()) {
            Report(batch, index, QT_STATUS_FAILED, 0.0f, 0, error);
            return;
        }
        const Bytes &original = shrink ? input : output;
        Report(batch, index, QT_STATUS_PROCESSING, 0.8f);

        switch (WriteNewFile(dest, output)) {
        case WriteResult::Exists:
            Report(batch, index, QT_STATUS_SKIPPED, 1.0f);
            return;
        case WriteResult::Error:
            Report(batch, index, QT_STATUS_FAILED, 0.0f, 0, "cannot write the output file");
            return;
        case WriteResult::Ok:
            wrote = true;
            break;
        }
        Report(batch, index, QT_STATUS_PROCESSING, 1.0f);

        if (batch.verify) {
            Report(batch, index, QT_STATUS_VERIFYING, 0.0f);
            // Read the new file back from disk and compare the JPEG it stands for with the original.
            Bytes written, check;
            bool same = ReadFile(dest, written);
            if (same && shrink) same = DecodeToJpeg(written, batch, check).empty() && check == original;
            if (same && !shrink) same = written == original;
            if (!same) {
                Remove(dest);
                wrote = false;
                Report(batch, index, QT_STATUS_FAILED, 0.0f, 0, "verification mismatch");
                return;
            }
            Report(batch, index, QT_STATUS_VERIFYING, 1.0f);
        }
        int64_t saved = static_cast<int64_t>(input.size()) - static_cast<int64_t>(output.size());
        Report(batch, index, QT_STATUS_COMPLETED, 1.0f, saved);
    } catch (const Cancelled &) {
        if (wrote) Remove(dest);
    } catch (const std::exception &) {
        // Out of memory and the like: the file fails rather than taking the process down.
        if (wrote) Remove(dest);
        if (!batch.cancelled.load())
            batch.callback(static_cast<int64_t>(index), QT_STATUS_FAILED, 0.0f, 0,
                           "out of memory", batch.user_data);
    }
}

void Work(Batch *batch) {
    for (;;) {
        if (batch->cancelled.load()) return;
        size_t index = batch->next.fetch_add(1);
        if (index >= batch->files.size()) return;
        ConvertFile(*batch, index);
    }
}

// Joins and drops batches whose workers have all run out of files. Called with the lock held.
void ReapFinished() {
    auto &batches = Batches();
    for (auto it = batches.begin(); it != batches.end();) {
        Batch &b = **it;
        if (b.next.load() >= b.files.size() + b.workers.size()) {
            for (auto &w : b.workers) w.join();
            it = batches.erase(it);
        } else {
            ++it;
        }
    }
}

// ---- hardware ---------------------------------------------------------------------------------

void CopyName(QtHardwareInfo &info, std::string name) {
    size_t first = name.find_first_not_of(" \t");
    size_t last = name.find_last_not_of(" \t\r\n");
    name = first == std::string::npos ? std::string() : name.substr(first, last - first + 1);
    std::strncpy(info.chip_name, name.c_str(), sizeof info.chip_name - 1);
    info.chip_name[sizeof info.chip_name - 1] = '\0';
}

#if !defined(_WIN32)
// Counts the CPUs of a sysfs list such as "0-7,12".
int CountCpuList(const std::string &path) {
    std::ifstream in(path);
    std::string list;
    if (!std::getline(in, list)) return 0;
    int count = 0;
    size_t pos = 0;
    while (pos < list.size()) {
        size_t comma = list.find(',', pos);
        std::string part = list.substr(pos, comma == std::string::npos ? std::string::npos : comma - pos);
        size_t dash = part.find('-');
        if (!part.empty())
            count += dash == std::string::npos ? 1 : std::stoi(part.substr(dash + 1)) - std::stoi(part) + 1;
        if (comma == std::string::npos) break;
        pos = comma + 1;
    }
    return count;
}
#endif

} // namespace

extern "C" {

QT_API QtHardwareInfo QT_CALL qt_detect_hardware(void) {
    QtHardwareInfo info{};
#if defined(_WIN32)
    DWORD length = 0;
    GetLogicalProcessorInformationEx(RelationProcessorCore, nullptr, &length);
    std::vector<uint8_t> buffer(length);
    auto *entries = reinterpret_cast<SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX *>(buffer.data());
    int total = 0, performance = 0, efficiency = 0;
    if (length > 0 && GetLogicalProcessorInformationEx(RelationProcessorCore, entries, &length)) {
        // Hybrid processors give their performance cores the highest efficiency class.
        BYTE top = 0, bottom = 0xFF;
        for (DWORD off = 0; off < length;) {
            auto *e = reinterpret_cast<SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX *>(buffer.data() + off);
            top = std::max(top, e->Processor.EfficiencyClass);
            bottom = std::min(bottom, e->Processor.EfficiencyClass);
            off += e->Size;
        }
        for (DWORD off = 0; off < length;) {
            auto *e = reinterpret_cast<SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX *>(buffer.data() + off);
            int threads = 0;
            for (WORD g = 0; g < e->Processor.GroupCount; ++g)
                for (KAFFINITY m = e->Processor.GroupMask[g].Mask; m != 0; m &= m - 1) ++threads;
            total += threads;
            (e->Processor.EfficiencyClass == top || top == bottom ? performance : efficiency) += threads;
            off += e->Size;
        }
    }
    if (total == 0) total = performance = static_cast<int>(std::thread::hardware_concurrency());
    info.total_cores = total;
    info.performance_cores = performance;
    info.efficiency_cores = efficiency;

    char name[256] = "";
    DWORD size = sizeof name;
    RegGetValueA(HKEY_LOCAL_MACHINE, "HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0",
                 "ProcessorNameString", RRF_RT_REG_SZ, nullptr, name, &size);
    CopyName(info, name);
#else
    // The CPUs this process may run on, as .NET's Environment.ProcessorCount counts them.
    cpu_set_t set;
    int total = sched_getaffinity(0, sizeof set, &set) == 0 ? CPU_COUNT(&set) : 0;
    if (total <= 0) total = static_cast<int>(std::thread::hardware_concurrency());
    info.total_cores = std::max(total, 1);
    // Hybrid Intel processors list their two kinds of cores under these PMU folders.
    int performance = CountCpuList("/sys/devices/cpu_core/cpus");
    int efficiency = CountCpuList("/sys/devices/cpu_atom/cpus");
    if (performance > 0 && efficiency > 0) {
        info.performance_cores = performance;
        info.efficiency_cores = efficiency;
    } else {
        info.performance_cores = info.total_cores;
        info.efficiency_cores = 0;
    }

    std::ifstream cpuinfo("/proc/cpuinfo");
    std::string line, name;
    while (name.empty() && std::getline(cpuinfo, line)) {
        if (line.rfind("model name", 0) == 0 || line.rfind("Model", 0) == 0) {
            size_t colon = line.find(':');
            if (colon != std::string::npos) name = line.substr(colon + 1);
        }
    }
    CopyName(info, name);
#endif
    return info;
}

QT_API void QT_CALL qt_start_batch(const char **files, int32_t file_count, QtConversionMode mode,
                                   int32_t concurrency, int32_t effort, bool verify_lossless,
                                   QtProgressCallback callback, void *user_data) {
    if (files == nullptr || file_count <= 0 || callback == nullptr) return;
    auto batch = std::make_unique<Batch>();
    for (int32_t i = 0; i < file_count; ++i) batch->files.emplace_back(files[i] ? files[i] : "");
    batch->mode = mode;
    batch->effort = std::clamp(effort, 1, 9);
    batch->verify = verify_lossless;
    batch->callback = callback;
    batch->user_data = user_data;

    std::lock_guard<std::mutex> guard(BatchesLock());
    ReapFinished();
    int threads = std::clamp(concurrency, 1, file_count);
    for (int i = 0; i < threads; ++i) batch->workers.emplace_back(Work, batch.get());
    Batches().push_back(std::move(batch));
}

QT_API void QT_CALL qt_cancel_batch(void) {
    std::lock_guard<std::mutex> guard(BatchesLock());
    for (auto &batch : Batches()) batch->cancelled.store(true);
    for (auto &batch : Batches())
        for (auto &worker : batch->workers) worker.join();
    Batches().clear();
}

} // extern "C"
