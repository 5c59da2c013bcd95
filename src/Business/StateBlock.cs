/*
 * Runs the start action at construction and the finish action on every Dispose call, so a using
 * block sits between them. A null action is skipped.
 */
using System;

namespace JalreZa.Business
{
    public sealed class StateBlock : IDisposable
    {
        private Action _finish;

        public StateBlock(Action start, Action finish)
        {
            if (start != null)
                start.Invoke();
            _finish = finish;
        }

        public void Dispose()
        {
            if (_finish != null)
                _finish.Invoke();
        }
    }
}
