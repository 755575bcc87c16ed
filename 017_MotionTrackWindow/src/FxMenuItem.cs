/*
 * A WPF menu item that carries an integer id and an action kind, plus either a video event with a
 * present-at-cursor flag or an effect with optional extra data.
 */
using System;
using System.Windows.Controls;
using CalsaVel.Vegas;

namespace MotionTrackWindow
{
    class FxMenuItem : MenuItem
    {
        internal enum EventAction { 
            None = 0,
            AddMask = 1,
            ProcessEvent = 2,
            ProcessEffect = 3,
            ProcessParameter = 4
        }

        internal object Data { get; set; }
        internal int Id { get; private set; }
        internal Effect FX {get;set;}
        internal VideoEvent Event {get;set;}
        internal bool PresentAtCursor { get; set; }
        internal EventAction Type { get; set; }
        
        internal FxMenuItem(int id, string name)
        {
            this.Id = id;
            this.Header = name;
            Type = EventAction.None;
        }

        /// <summary>
        /// Both richer constructors chain to the basic one, so the header is always set and Type
        /// starts as None; callers must set Type afterwards when another action is wanted.
        /// </summary>
        internal FxMenuItem(int id, String name, VideoEvent evnt, bool isPresent)
            : this(id, name)
        {
            Event = evnt;
            PresentAtCursor = isPresent;
        }

        internal FxMenuItem(int id, string name, Effect fx, object data=null)
            : this(id, name)
        {
            FX = fx;
            Data = data;

        }

    }
}
