using System;
/// <summary>
///  This class is here to seperate the timer from the Virindi views and the box that is being used to display it.
/// </summary>
namespace MyClasses
{
    /// <summary>
    /// Timer contract kept apart from views; owners dispose it when done.
    /// </summary>
    interface iMyTimer : IDisposable
    {
        event EventHandler Tick;
        void Start();
        void Stop();
        bool Enabled { get; set; }
        int Interval { get; set; }
    }
}
