// Stands in for PWLib.Scripting: a script written as an iterator and run one step at a time, with
// delays and cancel handlers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PWLib.Scripting
{
    public abstract class YieldScript
    {
        IEnumerator _main;
        bool _finished;
        DateTime _wakeUtc = DateTime.MinValue;
        readonly List<Action> _cancelHandlers = new List<Action>();

        public bool IsCancelled { get; private set; }

        protected abstract IEnumerator Main();

        /// <summary>
        /// Runs the script up to its next yield. True while more steps are to come; during a
        /// Delay it returns true at once without running anything.
        /// </summary>
        public bool Step()
        {
            if (_finished) return false;
            if (DateTime.UtcNow < _wakeUtc) return true;
            if (_main == null) _main = Main();
            if (!_main.MoveNext()) _finished = true;
            return !_finished;
        }

        /// <summary>Runs the cancel handlers, the last added first, then ends the script.</summary>
        public void Cancel()
        {
            if (_finished || IsCancelled) return;
            IsCancelled = true;
            _finished = true;
            foreach (var handler in _cancelHandlers.AsEnumerable().Reverse().ToArray()) handler();
        }

        protected object AddCancelHandler(Action handler)
        {
            _cancelHandlers.Add(handler);
            return handler;
        }

        protected void RemoveCancelHandler(object handle) => _cancelHandlers.Remove((Action)handle);

        /// <summary>The next Step runs nothing until this many milliseconds have passed.</summary>
        protected void Delay(int milliseconds) => _wakeUtc = DateTime.UtcNow.AddMilliseconds(milliseconds);
    }
}
