/*
 * Names the Window type MainWindow creates when a marked view model is shown.
 */
using System;

namespace Telrovik.Rundungen.Presentation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class WindowAttribute : Attribute
    {
        public WindowAttribute(Type windowType)
        {
            WindowType = windowType;
        }

        public Type WindowType { get; }
    }
}
