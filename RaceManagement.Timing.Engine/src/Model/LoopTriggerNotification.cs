/*
 * Immutable record of a single loop trigger: the loop it came from, the trigger id, its time as
 * both a raw long value and a UTC DateTime, plus signal strength, a low-strength flag and
 * temperature.
 */
using System;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Model
{
    public class LoopTriggerNotification
    {
        public LoopTriggerNotification(Loop loop, uint triggerId, long utcTime, DateTime utcDateTime, double strength, bool lowStrengthWarning, double temperature)
        {
            Loop = loop;
            TriggerId = triggerId;
            UtcTime = utcTime;
            UtcDateTime = utcDateTime;
            Strength = strength;
            LowStrengthWarning = lowStrengthWarning;
            Temperature = temperature;
        }

        public Loop Loop { get; }
        public uint TriggerId { get; }
        public long UtcTime { get; }
        public DateTime UtcDateTime { get; }
        public double Strength { get; }
        public bool LowStrengthWarning { get; }
        public double Temperature { get; }
    }
}
