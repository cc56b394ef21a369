using System;

namespace RepCommon
{
    /// <summary>
    /// Bits of operations.flag; one operation may carry several.
    /// </summary>
    [Flags]
    public enum OperationFlag
    {
        OPFLAG_WITHERROR = 1,
    }
}
