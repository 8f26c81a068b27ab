/*
 * A note with its time, which SimulationManager keeps in memory for a session.
 */
using System;

namespace Avs.Poco
{
    public class Comment
    {
        public DateTime Time { get; set; }
        public string Text { get; set; }
    }
}
