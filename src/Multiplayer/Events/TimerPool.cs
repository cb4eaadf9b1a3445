/*
 * Keeps pending timers and fires callbacks when they start and finish. AddTimer stores a timer and
 * fires onTimerStart immediately. TriggerEvents fires onTimerFinish for each timer whose finish
 * time has passed, then drops it. The file also declares the delegates for server events and
 * timers.
 */
using System;
using System.Collections;

using MelbeTix.Util;

namespace MelbeTix.Multiplayer.Events
{
    public class TimerPool
    {
        private ArrayList timers = new ArrayList();

        public TimerEvent onTimerStart;
        public TimerEvent onTimerFinish;

        public void AddTimer(Timer t)
        {
            timers.Add(t);
            if (onTimerStart != null) onTimerStart(t);
        }

        public void TriggerEvents(int now)
        {
            int i = 0;
            // The index only advances when nothing is removed, so the element moved into slot i is
            // checked next. A finish time equal to now counts as due.
            while (i < timers.Count)
            {
                Timer t = (Timer)timers[i];
                if (t.finished <= now)
                {
                    if (onTimerFinish != null) onTimerFinish(t);

                    timers.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }
    }

    public struct Timer
    {
        public int id;
        public int finished;

        public Timer(int timerId, int validTime)
        {
            id = timerId;
            finished = validTime;
        }
    }
}

namespace MelbeTix.Multiplayer.Events
{
    [Serializable]
    public delegate void ServerEventHandler(MuseEvent evt, int roomId);

    [Serializable]
    public delegate void TimerEvent(Timer t);
}
