/*
 * Lists the package execution states passed to state-change callbacks, as int values.
 */
namespace AppXBuilder.UwpClient
{
    enum PACKAGE_EXECUTION_STATE : int
    {
        PES_UNKNOWN = 0,
        PES_RUNNING = 1,
        PES_SUSPENDING = 2,
        PES_SUSPENDED = 3,
        PES_TERMINATED = 4
    }
}
