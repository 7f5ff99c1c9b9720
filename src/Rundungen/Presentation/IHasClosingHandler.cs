/*
 * Data context hook whose false OnClose result cancels MainWindow closing.
 */
namespace Telrovik.Rundungen.Presentation
{
    public interface IHasClosingHandler
    {
        bool OnClose(object sender);
    }
}
