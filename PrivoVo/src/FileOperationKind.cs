/*
 * Names four file operation kinds with fixed values 0 to 3.
 */
namespace PrivoVo;

public enum FileOperationKind
{
    Add = 0,
    Replace = 1,
    Remove = 2,
    Keep = 3
}
