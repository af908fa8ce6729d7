/*
 * Lists the outcomes a module operation can report; Success is 0, the enum's default value.
 */
namespace Aldator.Modules.Common;

public enum SmiResponseStatus
{
    Success,
    UnhandledExceptionInModuleCallback,
    OperationIdNotFound,
    CreateAborted,
    ObjectNotFound,
    ObjectAlreadyExists
}
