/*
 * Lists function kinds: workflow object, database operation and user access.
 */
namespace Prisavia.Engine.Domain
{
    public enum FuncType
    {
        WorkflowObject, DataBaseOprate, UserAccess
    }
}
