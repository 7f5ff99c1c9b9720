/*
 * Receives the delegate that shows a view model as modal dialog.
 */
using System;

namespace Telrovik.Rundungen.Presentation
{
    public interface IShowWindowDataContext
    {
        Func<object, bool?> ShowDialog { set; }
    }
}
