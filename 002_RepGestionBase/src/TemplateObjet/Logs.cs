using System;
using System.Diagnostics;

namespace TemplateObjet
{
    /// <summary>
    /// Writes steps and warnings to standard error.
    /// </summary>
    public class Logs
    {
        /// <summary>
        /// Writes the step now, and its duration when the returned scope is disposed.
        /// </summary>
        public IDisposable Do(string step)
        {
            Console.Error.WriteLine(step);
            return new Step(step);
        }

        public void Warning(string message)
        {
            Console.Error.WriteLine("WARNING: " + message);
        }

        public void Warning(Exception ex, string format, params object[] args)
        {
            Warning(string.Format(format, args) + " : " + ex.Message);
        }

        class Step : IDisposable
        {
            readonly string Name;
            readonly Stopwatch Watch = Stopwatch.StartNew();

            public Step(string name)
            {
                Name = name;
            }

            public void Dispose()
            {
                Console.Error.WriteLine(Name + " " + Watch.ElapsedMilliseconds + " ms");
            }
        }
    }
}
