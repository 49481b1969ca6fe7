// Stand-in for TuaRua FreSharp and the AIR runtime's side of it, which cannot be had here.
// It holds only the members that the extension, and the example and tests in AIR's part, call.
// An IntPtr is a handle to a managed value; the host makes and reads them with FreObjects.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TuaRua.FreSharp
{
    /// <summary>
    /// The host's side of an extension context: AIR's status events reach the host through it.
    /// </summary>
    public class FreContext
    {
        private readonly Action<string, string> onStatusEvent;

        public FreContext(Action<string, string> onStatusEvent)
        {
            this.onStatusEvent = onStatusEvent;
        }

        /// <summary>
        /// AIR's status event: code is the event's name, level its value.
        /// </summary>
        public void DispatchStatusEvent(string code, string level)
        {
            onStatusEvent(code, level);
        }
    }

    public abstract class FreSharpMainController
    {
        public Dictionary<string, Func<IntPtr, uint, IntPtr[], IntPtr>> FunctionsDict;

        /// <summary>
        /// Set by the host when it creates the extension's context.
        /// </summary>
        public FreContext Context { get; set; }

        public abstract string TAG { get; }

        public abstract void OnFinalize();

        public void DispatchEvent(string name, string value)
        {
            Context.DispatchStatusEvent(name, value);
        }

        public void Trace(params object[] values)
        {
            DispatchEvent("TRACE", string.Join(" ", values));
        }
    }

    public class FreSharpLogger
    {
        private static readonly FreSharpLogger instance = new FreSharpLogger();

        public FreContext Context { get; set; }

        public static FreSharpLogger GetInstance()
        {
            return instance;
        }
    }

    /// <summary>
    /// Handles to managed values. IntPtr.Zero is a missing argument; a handle to null is an AS3 null.
    /// </summary>
    public static class FreObjects
    {
        public static IntPtr ToHandle(object value)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(value));
        }

        public static object ValueOf(IntPtr handle)
        {
            return GCHandle.FromIntPtr(handle).Target;
        }

        /// <summary>
        /// Null for an AS3 null; anything but a string is AIR's type mismatch and throws.
        /// </summary>
        public static string AsString(this IntPtr handle)
        {
            object value = ValueOf(handle);
            if (value == null || value is string)
            {
                return (string)value;
            }
            throw new InvalidCastException("Type mismatch: expected String, got " + value.GetType().Name);
        }
    }
}

namespace TuaRua.FreSharp.Exceptions
{
    /// <summary>
    /// An error handed back to AIR: RawValue is a handle from which the host reads its message.
    /// </summary>
    public class FreException : Exception
    {
        public FreException(Exception e) : base(e.Message, e)
        {
        }

        public IntPtr RawValue
        {
            get { return FreObjects.ToHandle(this); }
        }
    }
}
