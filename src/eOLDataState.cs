/*
 * Declares data-state enums, one per version suffix. OKAY is zero and every other member is a
 * distinct power of two, so states combine with bitwise OR; for example, PATTERN_CHANGE |
 * NOT_ALL_AVAIL is 3. Later enums add members such as UDF_POPUP and WARNING.
 */
using Microsoft.Office.Interop.Outlook;

namespace TalviVo
{
    public enum eOLDataState910SP2
    {
        OKAY = 0,
        PATTERN_CHANGE = 1 << 0,
        NOT_ALL_AVAIL = 1 << 1,
        CATERING_CHANGE = 1 << 2,
        ERROR = 1 << 3,
        RECUR_CONFLICT = 1 << 4,
    }

    public enum eOLDataState910SP3
    {
        OKAY = 0,
        PATTERN_CHANGE = 1 << 0,
        NOT_ALL_AVAIL = 1 << 1,
        CATERING_CHANGE = 1 << 2,
        ERROR = 1 << 3,
        RECUR_CONFLICT = 1 << 4,
    }

    public enum eOLDataState915SP1
    {
        OKAY = 0,
        PATTERN_CHANGE = 1 << 0,
        NOT_ALL_AVAIL = 1 << 1,
        CATERING_CHANGE = 1 << 2,
        ERROR = 1 << 3,
        RECUR_CONFLICT = 1 << 4,
        UDF_POPUP = 1 << 5,
    }

    public enum eOLDataState915SP3
    {
        OKAY = 0,
        PATTERN_CHANGE = 1 << 0,
        NOT_ALL_AVAIL = 1 << 1,
        CATERING_CHANGE = 1 << 2,
        ERROR = 1 << 3,
        RECUR_CONFLICT = 1 << 4,
        UDF_POPUP = 1 << 5,
        CATERING_CHANGE_RECUR = 1 << 6,
    }

    public enum eOLDataState920
    {
        OKAY = 0,
        PATTERN_CHANGE = 1 << 0,
        NOT_ALL_AVAIL = 1 << 1,
        CATERING_CHANGE = 1 << 2,
        ERROR = 1 << 3,
        RECUR_CONFLICT = 1 << 4,
        UDF_POPUP = 1 << 5,
        /// <summary>
        /// From here WARNING takes bit 6, so CATERING_CHANGE_RECUR is 128 rather than 64 as in
        /// 915SP3. The same integer therefore reads differently depending on which enum it is cast
        /// to.
        /// </summary>
        WARNING = 1 << 6,
        CATERING_CHANGE_RECUR = 1 << 7,
    }

    public enum eOLDataState920RU5
    {
        OKAY = 0,
        PATTERN_CHANGE = 1 << 0,
        NOT_ALL_AVAIL = 1 << 1,
        CATERING_CHANGE = 1 << 2,
        ERROR = 1 << 3,
        RECUR_CONFLICT = 1 << 4,
        UDF_POPUP = 1 << 5,
        WARNING = 1 << 6,
        CATERING_CHANGE_RECUR = 1 << 7,
    }
}
