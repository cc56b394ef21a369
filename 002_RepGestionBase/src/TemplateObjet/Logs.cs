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
