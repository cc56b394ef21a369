/*
 * Holds three public settings fields, with no logic or validation.
 */
using System;

namespace RepGestionBase
{
    public class RepEnv
    {
        public string Domain;
        public Int32 SecuredPort;
        /// <summary>
        /// Starts as an empty string, while Domain starts as null.
        /// </summary>
        public string NoReplicateur="";
    }
}
