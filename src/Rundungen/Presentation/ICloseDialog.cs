/*
 * Gives a dialog view model a setter for its closing callback.
 */
using System;

namespace Telrovik.Rundungen.Presentation
{
    public interface ICloseDialog
    {
        Action<bool?> CloseDialog { set; }
    }
}
