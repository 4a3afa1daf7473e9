/*
 * Groups the shared enumerations: result codes for data type and module checks, where data type
 * checks use zero for valid and a negative value for each failure, plus selectors for file
 * sections, import mode and range, the elementary types, predefined version status and scope kind.
 * Every value is explicit, so reordering members keeps the numbers stable.
 */
namespace CYTANOR
{
    public enum DATATYPE_ERR
    {
        VALID = 0,
        ERR_NAME = -1,
        ERR_SUB_NAME = -2,
        ERR_NUM_SUB_ITEM = -3,
        ERR_SUB_DT = -4,
        ERR_ARRAY_DIM = -5,
        ERR_RECURSION = -6,
        ERR_IN_USE = -7,
        ERR_NOT_VALID = -8
    }
    public enum FILE_SECTION
    {
        DATATYPES = 0,
        MODULES = 1,
        TAGS = 2,
        GENERALINFO = 3,
        PROGRAM = 4,
        PROGRAMTAGS = 5
    }
    public enum IMPORT_DATA_METHOD
    {
        AS_NEW = 0,
        OVERWRITE = 1
    }
    public enum IMPORT_DATA_RANGE
    {
        ALL = 0,
        NEW = 1,
        EXISTING = 2
    }
    public enum MODULE_ERR
    {
        VALID = 0,
        FAIL = 1,
        IGNORE = 2,
        UNKNOWN = 3
    }
    public enum PREDEFINED_DT
    {
        INT = 0,
        REAL = 1,
        DINT = 2,
        SINT = 3,
        BOOL = 4,
        STRING = 5,
        LINT = 6
    }
    public enum PREDEFINED_VERSION_STATUS
    {
        NOT_PREDEFINE = 0,
        UNCHANGED = 1,
        CHANGED = 2,
        REMOVED = 3
    }
    public enum SCOPE_TYPE
    {
        PROGRAM = 0
    }
}
