/*
 * Keeps one multicast delegate per event id and lets callers add, remove and fire listeners that
 * take zero, one or two arguments. Every listener under an id must have the exact delegate type of
 * the first one stored: AddListener throws on a mismatch, and Trigger throws when the stored
 * delegates don't fit the argument shape it is called with. Trigger walks a snapshot of the
 * invocation list and calls each listener whose method is static or whose target is still alive.
 * It sends listener exceptions to LogOut, then strips listeners whose target is gone. An id whose
 * delegate becomes null is dropped from the dictionary, so a later add may start it with a new
 * type.
 */
using System;
using System.Collections.Generic;

namespace AFEngine
{
    //================================================
    /// <summary>
    /// system
    /// </summary>
    /// <typeparam name="EventId"></typeparam>
    public class EventSystem<EventId>
    {
        /// <summary>
        /// Static, so it is shared by every EventSystem with the same EventId type argument; when
        /// set it receives the message and stack trace of each listener exception that Trigger
        /// catches.
        /// </summary>
        public static Action<string> logger = null;

        /// <summary>
        /// Falls back to Unity's error log whenever no logger has been assigned.
        /// </summary>
        private static void LogOut(string str)
        {
            if (logger != null)
            {
                logger(str);
            }
            else
            {
                UnityEngine.Debug.LogError(str);
            }
        }

        /// <summary>
        /// add listener
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="action"></param>
        public void AddListener(EventId eventId, Action action)
        {
            // The first listener for an id is stored as is, and its runtime type fixes the type
            // every later listener under that id must have.
            if (!_eventDictionary.ContainsKey(eventId))
            {
                _eventDictionary.Add(eventId, action);
            }
            else
            {
                Delegate d = _eventDictionary[eventId];
                // Compares exact runtime delegate types, so adding an Action<int> to an id that
                // already holds an Action throws instead of combining.
                if (d.GetType() != action.GetType())
                {
                    throw new Exception(string.Format("Add event failed, Event is {0}. Type is {1}, Type added is {2}.",
                        eventId, action.GetType().Name, d.GetType().Name));
                }
                else
                {
                    // Delegate.Combine builds a new multicast delegate, so adding the same action
                    // twice makes it run twice per trigger.
                    _eventDictionary[eventId] = (Action)Delegate.Combine((Action)d, action);
                }
            }
        }

        /// <summary>
        /// Same rules as the parameterless overload, for listeners taking one argument of type T.
        /// </summary>
        public void AddListener<T>(EventId eventId, Action<T> action)
        {
            if (!_eventDictionary.ContainsKey(eventId))
            {
                _eventDictionary.Add(eventId, action);
            }
            else
            {
                Delegate d = _eventDictionary[eventId];
                if (d.GetType() != action.GetType())
                {
                    throw new Exception(string.Format("Add event failed, Event is {0}. Type is {1}, Type added is {2}.",
                        eventId, action.GetType().Name, d.GetType().Name));
                }
                else
                {
                    _eventDictionary[eventId] = (Action<T>)Delegate.Combine((Action<T>)d, action);
                }
            }
        }

        /// <summary>
        /// Same rules as the parameterless overload, for listeners taking two arguments.
        /// </summary>
        public void AddListener<T1, T2>(EventId eventId, Action<T1, T2> action)
        {
            if (!_eventDictionary.ContainsKey(eventId))
            {
                _eventDictionary.Add(eventId, action);
            }
            else
            {
                Delegate d = _eventDictionary[eventId];
                if (d.GetType() != action.GetType())
                {
                    throw new Exception(string.Format("Add event failed, Event is {0}. Type is {1}, Type added is {2}.",
                        eventId, action.GetType().Name, d.GetType().Name));
                }
                else
                {
                    _eventDictionary[eventId] = (Action<T1, T2>)Delegate.Combine((Action<T1, T2>)d, action);
                }
            }
        }

        /// <summary>
        /// remove listener
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="action"></param>
        public void RemoveListener(EventId eventId, Action action)
        {
            // Removing from an unknown id does nothing.
            if (_eventDictionary.ContainsKey(eventId))
            {
                Delegate d = _eventDictionary[eventId];
                // Delegate.Remove drops the last matching entry and leaves the list unchanged if
                // the action was never added; a stored delegate of another type makes the cast
                // throw.
                _eventDictionary[eventId] = (Action)Delegate.Remove((Action)d, action);
                // Removing the emptied entry keeps ContainsKey meaning "has listeners" and frees
                // the id to take a different delegate type.
                if (_eventDictionary[eventId] == null)
                {
                    _eventDictionary.Remove(eventId);
                }
            }
        }

        /// <summary>
        /// Same steps as the parameterless removal, for one-argument listeners.
        /// </summary>
        public void RemoveListener<T>(EventId eventId, Action<T> action)
        {
            if (_eventDictionary.ContainsKey(eventId))
            {
                Delegate d = _eventDictionary[eventId];
                _eventDictionary[eventId] = (Action<T>)Delegate.Remove((Action<T>)d, action);
                if (_eventDictionary[eventId] == null)
                {
                    _eventDictionary.Remove(eventId);
                }
            }
        }

        /// <summary>
        /// Same steps as the parameterless removal, for two-argument listeners.
        /// </summary>
        public void RemoveListener<T1, T2>(EventId eventId, Action<T1, T2> action)
        {
            if (_eventDictionary.ContainsKey(eventId))
            {
                Delegate d = _eventDictionary[eventId];
                _eventDictionary[eventId] = (Action<T1, T2>)Delegate.Remove((Action<T1, T2>)d, action);
                if (_eventDictionary[eventId] == null)
                {
                    _eventDictionary.Remove(eventId);
                }
            }
        }
        /// <summary>
        /// trigger
        /// </summary>
        /// <param name="eventId"></param>
        public void Trigger(EventId eventId)
        {
            if (_eventDictionary.ContainsKey(eventId))
            {
                Delegate d = _eventDictionary[eventId];
                // GetInvocationList returns a copy, so listeners added or removed while this loop
                // runs only take effect on the next trigger.
                Delegate[] all = d.GetInvocationList();
                List<Action> invalid = null;
                for (int i = 0, n = all.Length; i < n; ++i)
                {
                    // The cast yields null when the stored listeners were registered with another
                    // argument shape.
                    Action ev = all[i] as Action;
                    if (ev != null)
                    {
                        // Unity objects override Equals so that a destroyed object equals null;
                        // this keeps listeners on destroyed components from running.
                        if (ev.Method.IsStatic
                            || (ev.Target != null && ev.Target.Equals(null) == false))
                        {
                            try
                            {
                                ev();
                            }
                            catch (Exception e)
                            {
                                // Catching per listener lets the remaining listeners still run
                                // after one throws.
                                LogOut(e.Message + "\n" + e.StackTrace);
                            }
                        }
                        else
                        {
                            if (invalid == null)
                            {
                                invalid = new List<Action>();
                            }
                            // Dead listeners are only collected here and removed after the loop,
                            // since the snapshot must stay intact while it is walked.
                            invalid.Add((Action)all[i]);
                        }
                    }
                    else
                    {
                        // Listeners earlier in the list have already run when this throws; the
                        // message names the type of the first stored delegate.
                        if (all.Length > 0 && all[0] != null)
                        {
                            string all_type = all[0].GetType().ToString();
                            throw new Exception("wrong paramter, the type should be" + all_type);
                        }
                        else
                        {
                            throw new Exception("wrong paramter");
                        }
                    }

                }
                if (invalid != null)
                {
                    for (int i = 0; i < invalid.Count; ++i)
                    {
                        // Each removal produces a new delegate, so the current dictionary value is
                        // re-read for every dead listener.
                        _eventDictionary[eventId] = (Action)Delegate.Remove((Action)_eventDictionary[eventId],
                            invalid[i]);
                    }
                    // If every listener was dead the id is dropped, as in RemoveListener.
                    if (_eventDictionary[eventId] == null)
                    {
                        _eventDictionary.Remove(eventId);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the parameterless Trigger, passing param to each live one-argument
        /// listener.
        /// </summary>
        public void Trigger<T>(EventId eventId, T param)
        {
            if (_eventDictionary.ContainsKey(eventId))
            {
                Delegate d = _eventDictionary[eventId];
                Delegate[] all = d.GetInvocationList();
                List<Action<T>> invalid = null;
                for (int i = 0, n = all.Length; i < n; ++i)
                {
                    Action<T> ev = all[i] as Action<T>;
                    if (ev != null)
                    {
                        if (ev.Method.IsStatic
                            || (ev.Target != null && ev.Target.Equals(null) == false))
                        {
                            try
                            {
                                ev(param);
                            }
                            catch (Exception e)
                            {
                                LogOut(e.Message + "\n" + e.StackTrace);
                            }
                        }
                        else
                        {
                            if (invalid == null)
                            {
                                invalid = new List<Action<T>>();
                            }
                            invalid.Add((Action<T>)all[i]);
                        }
                    }
                    else
                    {
                        if (all.Length > 0 && all[0] != null)
                        {
                            string all_type = all[0].GetType().ToString();
                            throw new Exception("wrong paramter, the type should be" + all_type);
                        }
                        else
                        {
                            throw new Exception("wrong paramter");
                        }
                    }

                }
                if (invalid != null)
                {
                    for (int i = 0; i < invalid.Count; ++i)
                    {
                        _eventDictionary[eventId] = (Action<T>)Delegate.Remove((Action<T>)_eventDictionary[eventId], invalid[i]);
                    }
                    if (_eventDictionary[eventId] == null)
                    {
                        _eventDictionary.Remove(eventId);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the parameterless Trigger, passing both arguments to each live two-argument
        /// listener.
        /// </summary>
        public void Trigger<T1, T2>(EventId eventId, T1 param1, T2 param2)
        {
            if (_eventDictionary.ContainsKey(eventId))
            {
                Delegate d = _eventDictionary[eventId];
                Delegate[] all = d.GetInvocationList();
                List<Action<T1, T2>> invalid = null;
                for (int i = 0, n = all.Length; i < n; ++i)
                {
                    Action<T1, T2> ev = all[i] as Action<T1, T2>;
                    if (ev != null)
                    {
                        if (ev.Method.IsStatic
                            || (ev.Target != null && ev.Target.Equals(null) == false))
                        {
                            try
                            {
                                ev(param1, param2);
                            }
                            catch (Exception e)
                            {
                                LogOut(e.Message + "\n" + e.StackTrace);
                            }
                        }
                        else
                        {
                            if (invalid == null)
                            {
                                invalid = new List<Action<T1, T2>>();
                            }
                            invalid.Add((Action<T1, T2>)all[i]);
                        }
                    }
                    else
                    {
                        if (all.Length > 0 && all[0] != null)
                        {
                            string all_type = all[0].GetType().ToString();
                            throw new Exception("wrong paramter, the type should be" + all_type);
                        }
                        else
                        {
                            throw new Exception("wrong paramter");
                        }
                    }
                }
                if (invalid != null)
                {
                    for (int i = 0; i < invalid.Count; ++i)
                    {
                        _eventDictionary[eventId] = (Action<T1, T2>)Delegate.Remove((Action<T1, T2>)_eventDictionary[eventId], invalid[i]);
                    }
                    if (_eventDictionary[eventId] == null)
                    {
                        _eventDictionary.Remove(eventId);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each event id to its combined listeners; all add, remove and trigger calls share
        /// this one map.
        /// </summary>
        private Dictionary<EventId, Delegate> _eventDictionary = new Dictionary<EventId, Delegate>();
    }

}
//end namespace AFEngine
