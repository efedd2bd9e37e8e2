/*
 * Declares a single closing event that implementers expose to subscribers.
 */
using System;

namespace BasicUtils.Interfaces
{
    public interface ISignalClosing
    {
        event EventHandler ClosingSignal;
    }
}
