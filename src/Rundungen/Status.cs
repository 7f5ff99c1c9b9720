/*
 * Progress states; NotStarted, being zero, is the default of an unset Status.
 */
namespace Telrovik.Rundungen
{
    public enum Status
    {
        NotStarted,
        Running,
        OK,
        Error
    }
}
