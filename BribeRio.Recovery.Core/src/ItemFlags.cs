namespace BribeRio.Recovery.Core;

/// <summary>
/// Each member is a single bit, so flags combine with |.
/// </summary>
[Flags]
public enum ItemFlags
{
    /// <summary>
    /// None is zero. Test a member with a mask or HasFlag, not equality.
    /// </summary>
    None                  = 0,
    /// <summary>
    /// Bits 0–12 are taken; the next member would be 1 &lt;&lt; 13.
    /// </summary>
    NameIncomplete        = 1 << 0,
    FolderUnknown         = 1 << 1,
    Compressed            = 1 << 2,
    Encrypted             = 1 << 3,
    Sparse                = 1 << 4,
    ContiguityAssumed     = 1 << 5,
    ConfirmedByDeepScan   = 1 << 6,
    ZeroFilled            = 1 << 7,
    ReadErrors            = 1 << 8,
    Existing              = 1 << 9,
    /// <summary>The size's high word was filled in from the carve evidence.
    /// A wrong guess truncates the file, so surface it rather than presenting
    /// it as established.</summary>
    HighWordGuessed       = 1 << 10,
    /// <summary>Recoverable only up to the stored size — the real length
    /// runs past data this scan could not read.</summary>
    Truncated             = 1 << 11,
    /// <summary>Some names came from fallbacks rather than file-system
    /// records.  Separate from <see cref="NameIncomplete"/>, which means
    /// "not all components recovered".</summary>
    NameGuessed           = 1 << 12,
}
