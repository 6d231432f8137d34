using System;

namespace Britetec.Tools
{
    // Added: the EXECUTION_STATE flags of kernel32's SetThreadExecutionState that SleepPreventer
    // passes, which its own file does not declare.
    internal sealed partial class SleepPreventer
    {
        [Flags]
        private enum ExecutionState : uint
        {
            SYSTEM_REQUIRED = 0x00000001,
            CONTINUOUS = 0x80000000,
        }
    }
}
