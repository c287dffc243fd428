/*
 * Option enums for the stats monitor. Each is backed by a byte, so a field of any of them takes
 * one byte, and members are numbered from zero in declared order.
 */
using UnityEngine;

namespace StatsMonitor
{
    public enum StatsMonitorLayout : byte
    {
        Minimal,
        StatsOnly,
        Standard,
        Full
    };

    public enum StatsMonitorStatus : byte
    {
        Active,
        Inactive,
        Passive
    };

    public enum StatsMonitorStyle : byte
    {
        Default,
        Plain,
        Opaque,
        Oblique
    };

    /// <summary>
    /// Positions run clockwise from the upper left corner, from UpperLeft at 0 to MiddleLeft at 7.
    /// </summary>
    public enum UIAlignment : byte
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleRight,
        LowerRight,
        LowerCenter,
        LowerLeft,        
        MiddleLeft
    };

    public enum UIInvalidationType : byte
    {
        All,
        Style,
        Layout
    };

    public enum UIRenderMode : byte
    {
        Overlay,
        Camera
    };
}
