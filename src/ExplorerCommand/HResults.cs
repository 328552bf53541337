/*
 * HRESULT codes returned by the PreserveSig COM methods. Failure codes have the top bit set, so
 * they are written as unchecked casts to negative ints.
 */
namespace GarteDex.Windows.ExplorerCommand
{
    internal static class HResults
    {
        public const int S_OK = 0;
        /// <summary>
        /// S_FALSE is non-negative and therefore counts as success, though it differs from S_OK.
        /// </summary>
        public const int S_FALSE = 1;
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_POINTER = unchecked((int)0x80004003);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
    }
}
