/*
 * Event arguments carrying one typed value, set only by the constructor.
 */
using System;

namespace RaceManagement.Core.Model
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }
}
