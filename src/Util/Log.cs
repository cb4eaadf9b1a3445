using System;

namespace MelbeTix.Util
{
        /// <summary>
        /// Simple but effective logging class that is singleton'ed over two assemblies.
        /// Default log level is Warning, overriden by setting LOG_LEVEL environment variable
        /// prior to running client or server.
        /// </summary>

        public class Log
        {
            /// <summary>
            /// Importance level of a log message.  Log messages below the current level will be ignored.
            /// </summary>
                public enum Level
                {
                        /// <summary>
                        /// Order matters: Write compares levels numerically, so a message shows
                        /// only if its level is at or above Visibility.
                        /// </summary>
                        Debug, Information, Warning, Important, Error, Fatal
                }

                const string LOG_LEVEL = "LOG_LEVEL";
                /// <summary>
                /// This holds a day of the month, so a date header is written whenever the day
                /// changes. -1 from the constructor forces the first header.
                /// </summary>
                int lastDated = 0;

                Log.Level Visibility = Level.Warning;

                protected Log ()
                {
                        lastDated = -1;
                        // This runs before the environment is read, so it is filtered by the
                        // default Warning level and never shows.
                        Write ("* Logging subsystem enabled", Level.Information);
                        try {
                                string str = Environment.GetEnvironmentVariable (Log.LOG_LEVEL);
                                if (str != null && str != string.Empty)
                                        Visibility = (Level)Enum.Parse (typeof(Level), str);
                                else
                                        Write ("No log level set in environment; default to {0}", Level.Warning, Visibility);
                        } catch (Exception e) {
                                Write ("No log level set in environment; default to {0} ({1})", Level.Warning, Visibility, e.Message);
                        }
                }
                private static Object logLock = new Object();
        
                static Log instance = null;

                /// <summary>
                /// Access the singleton instance representing this log
                /// </summary>
                /// <value>
                /// The singleton log instance
                /// </value>
                public static Log Singleton {
                        get {
                                // Creation is locked so two threads cannot each build an instance.
                                lock (logLock) {
                                    if (instance == null)
                                        instance = new Log();
                                }
                                return instance;
                        }
                }

                /// <summary>
                /// Control what log levels will be written to the console.  By default Warning and higher are written.
                /// This can be manually set several ways, the main way to override this will be to set the LOG_LEVEL
                /// environment variable.
                /// </summary>
                /// <value>
                /// The Log.Level at which messages will be displayed.
                /// </value>
                public static Log.Level Verbosity {
                        get {
                                // Locks on the instance, as the static writers do, so a level
                                // change never interleaves with a Write.
                                lock (Log.Singleton) {
                                    return Singleton.Visibility;
                                }
                        }
                        set {
                                lock (Log.Singleton) {
                                    Singleton.Visibility = value;
                                }
                        }
                }

                /// <summary>
                /// Entry written to the log when something really bad happens.
                /// </summary>
                /// <param name="entry">
                /// A string with {X} placeholders <see cref="System.String"/>
                /// </param>
                /// <param name="arg">
                /// Arguments, even if it's just 1 or 0 <see cref="System.Object[]"/>
                /// </param>
                public static void Fatal (string entry, params object [] arg)
                {
                    lock(Log.Singleton) {
                        Singleton.Write (entry, Level.Fatal, arg);
                    }
                }

                /// <summary>
                /// Entry written to the log when an error occurs.
                /// </summary>
                /// <param name="entry">
                /// A string with {X} placeholders <see cref="System.String"/>
                /// </param>
                /// <param name="arg">
                /// Args for {x}'s, even if it's just 1 or 0 <see cref="System.Object[]"/>
                /// </param>
                public static void Error (string entry, params object [] arg)
                {
                    lock(Log.Singleton) {
                        Singleton.Write (entry, Level.Error, arg);
                    }
                }

                /// <summary>
                /// Entry written to the log when something unusual, but not erroneous, happens.
                /// </summary>
                /// <param name="entry">
                /// A string with {X} placeholders <see cref="System.String"/>
                /// </param>
                /// <param name="arg">
                /// Args for {x}'s, even if it's just 1 or 0 <see cref="System.Object[]"/>
                /// </param>
                public static void Warn (string entry, params object [] arg)
                {
                    lock(Log.Singleton) {
                        Singleton.Write (entry, Level.Warning, arg);
                    }
                }

                /// <summary>
                /// Entry written to the log for debugging purposes.
                /// </summary>
                /// <param name="entry">
                /// A string with {X} placeholders <see cref="System.String"/>
                /// </param>
                /// <param name="arg">
                /// Args for {x}'s, even if it's just 1 or 0 <see cref="System.Object[]"/>
                /// </param>
                public static void Debug (string entry, params object [] arg)
                {
                    lock(Log.Singleton) {
                        Singleton.Write (entry, Level.Debug, arg);
                    }
                }

                /// <summary>
                /// Entry written to the log for general information.
                /// </summary>
                /// <param name="entry">
                /// A string with {X} placeholders <see cref="System.String"/>
                /// </param>
                /// <param name="arg">
                /// Args for {x}'s, even if it's just 1 or 0 <see cref="System.Object[]"/>
                /// </param>
                public static void Info (string entry, params object [] arg)
                {
                    lock(Log.Singleton) {
                        Singleton.Write (entry, Level.Information, arg);
                    }
                }

                /// <summary>
                /// Entry written to the log for severity level unimportant enough it doesn't have a more appropriate method interface.
                /// </summary>
                /// <param name="entry">
                /// A string with {X} placeholders <see cref="System.String"/>
                /// </param>
                /// <param name="severity">
                /// Severity rating for the log message as <see cref="Log.Level"/>
                /// </param>
                /// <param name="arg">
                /// Args for {x}'s, even if it's just 1 or 0 <see cref="System.Object[]"/>
                /// </param>
                public static void Append (string entry, Level severity, params object [] arg)
                {
                    lock(Log.Singleton) {
                        Singleton.Write (entry, severity, arg);
                    }
                }

                protected void Write (string entry, Level severity, params object [] args)
                {
                        if (DateTime.Now.Day != lastDated) {
                                Console.WriteLine ("* Entries for {0}:", DateTime.Now.ToLongDateString ());
                                lastDated = DateTime.Now.Day;
                        }

                        if (severity >= Visibility)
                                WriteToConsole (entry, severity, args);
                }

                protected void WriteToConsole (string entry, Level severity, params object [] args)
                {
                        string formatted = entry;
                        // Without arguments the entry is printed as is, so literal braces are
                        // safe. With arguments, braces must be valid format placeholders or
                        // string.Format throws.
                        if (args.Length > 0)
                                formatted = string.Format (entry, args);
                        // Placeholders are out of order on purpose, giving "time (Level):
                        // message".
                        Console.WriteLine ("{0} ({2}): {1}", DateTime.Now.ToLongTimeString (), formatted, severity);
                }
        }
}
