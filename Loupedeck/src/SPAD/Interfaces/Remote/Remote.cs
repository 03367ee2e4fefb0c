/*
 * Defines the message types exchanged with SPAD.neXt as JSON. Every message derives from
 * RemoteAction, whose Type field carries the runtime class name, so a receiver can read the base
 * fields first and then parse the concrete type. Subclasses add images, button states, triggers or
 * query results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace SPAD.Interfaces.Remote
{
    public sealed class RemoteError
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class RemoteAction
    {
        /// <summary>
        /// The counter is shared by every RemoteAction subclass, so Ids rise across all message
        /// types, and the first action built gets Id 1.
        /// </summary>
        private static long _ActionIdCounter = 0;

        /// <summary>
        /// Type Name for Serialization
        /// </summary>
        public string Type { get; set; }
        // object tag in SPAD.neXt
        public string Tag { get; set; }
        // identifier for results 
        public long Id { get; set; }
        public RemoteError Error { get; set; }

        public RemoteAction()
        {
            // Type becomes the runtime class name, for example "RemoteImage" for a RemoteImage,
            // which SPADPlugin matches with nameof.
            Type = GetType().Name;
            // Interlocked gives concurrent constructors distinct Ids.
            Id = Interlocked.Increment(ref _ActionIdCounter);
        }
        public RemoteAction(string tag) : this()
        {
            this.Tag = tag;
        }

        public RemoteAction(string tag, string type) : this()
        {
            // Overrides the class-name Type set by the chained constructor.
            this.Type = type;
            this.Tag = tag;
        }

        /// <summary>
        /// Returns the same instance so the call can be chained after construction.
        /// </summary>
        public RemoteAction WithError(int code, string message)
        {
            Error = new RemoteError()
            {
                ErrorCode = code,
                ErrorMessage = message
            };

            return this;
        }

    }

    /// <summary>
    /// A query reply carrying a list of results. QueryResults may be null, which SPADPlugin checks
    /// before logging.
    /// </summary>
    public class RemoteQuery<T> : RemoteAction
    {
        public List<T> QueryResults { get; set; }
    }

    public class RemotePage
    {
        public string PageName { get; set; }
        public Guid PageId { get; set; }
        public bool IsActivePage { get; set; }
        public bool IsDefaultPage { get; set; }
    }

    public class RemoteQueryPages : RemoteQuery<RemotePage>
    {

    }

    public sealed class RemoteImage : RemoteAction
    {
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// Raw encoded image bytes, which SPADPlugin.GetButtonImage turns into a bitmap.
        /// </summary>
        public byte[] Image { get; set; }

        public RemoteImage()
        {
        }

        public RemoteImage(string tag, int width, int height, byte[] image) : base(tag)
        {
            this.Width = width;
            this.Height = height;
            this.Image = image;
        }
    }

    public sealed class RemoteDataBinary : RemoteAction
    {
        public string SubStype { get; set; }
        public byte[] Data { get; set; }

    }

    public sealed class RemoteStateEvent : RemoteAction
    {
        /// <summary>
        /// The button actions send 1 on press and 0 on release.
        /// </summary>
        public int State { get; set; }
        public RemoteStateEvent() : base()
        {
        }

        public RemoteStateEvent (string tag, int state) : base(tag)
        {
            this.State = state;
        }
    }
    public sealed class RemoteEvent : RemoteAction
    {
        public string Trigger { get; set; }
        /// <summary>
        /// Encoder turns put the signed click count here.
        /// </summary>
        public int Value { get; set; }
        public string Parameter { get; set; }

        public RemoteEvent() : base()
        {

        }

        public RemoteEvent(string tag, string trigger) : base(tag) {
            this.Trigger = trigger;
        }
        public RemoteEvent(string tag, string trigger, int value) : base(tag)
        {
            this.Trigger = trigger;
            this.Value = value;
        }

        public RemoteEvent(string tag, string trigger, string parameter) : base(tag)
        {
            this.Tag = tag;
            this.Trigger = trigger;
            this.Parameter = parameter;
        }
    }
}
