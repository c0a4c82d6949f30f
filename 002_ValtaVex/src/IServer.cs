/*
 * Base for the program's servers: subclasses supply IsStarted, Start and Stop, and share a list of
 * log callbacks that AddLog passes each log line to. Registration, removal and logging all lock
 * the same object, so callbacks see one log line at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValtaVex
{
    public abstract class IServer
    {
        public abstract bool IsStarted { get; }
        public abstract void Start();
        public abstract void Stop();

        protected List<ILogCallback> callbacks = new List<ILogCallback>();
        public virtual void AddLogCallback(ILogCallback callback)
        {
            lock (logObj)
            {
                if (!callbacks.Contains(callback))
                {
                    callbacks.Add(callback);
                }
            }
        }
        public virtual void RemoveLogCallback(ILogCallback callback)
        {
            lock (logObj)
            {
                callbacks.Remove(callback);
            }
        }
        public virtual void ClearLogCallbacks()
        {
            lock (logObj)
            {
                callbacks.Clear();
            }
        }

        public string Name
        {
            get
            {
                // HttpServer gives http and MqttServer gives mqtt.
                return this.GetType().Name.ToLower().Replace("server", "");
            }
        }

        private byte[] logObj = new byte[0];
        public virtual void AddLog(string content, string header = "", bool addToCallback = true)
        {
            lock (logObj)
            {
                if (addToCallback)
                {
                    foreach (var item in callbacks)
                    {
                        // Callbacks run on the logging thread while the lock is held.
                        item.OnAddLog(this, content, header);
                    }
                }
            }
        }

    }
}
