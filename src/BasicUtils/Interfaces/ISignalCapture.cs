/*
 * Declares capture and release events plus read-only captured and changed flags.
 */
using System;

namespace BasicUtils.Interfaces
{
    interface ISignalCapture
    {
        event EventHandler CaptureSignal;
        event EventHandler ReleaseSignal;
        bool captured { get;}
        bool changed { get; }

    }
}
