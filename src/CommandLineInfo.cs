namespace WellaNor.Tools.DsqlCmd
{
    /// <summary>
    /// The command line options; CommandLineParser finds each property by the option's name.
    /// </summary>
    internal class CommandLineInfo
    {
        /// <summary>
        /// -Help: show the usage text
        /// </summary>
        public bool Help { get; set; }

        /// <summary>
        /// -E: trusted connection
        /// </summary>
        public bool E { get; set; }

        /// <summary>
        /// -b: end the run at the first failing batch
        /// </summary>
        public bool b { get; set; }

        /// <summary>
        /// -S: server
        /// </summary>
        public string S { get; set; }

        /// <summary>
        /// -d: database
        /// </summary>
        public string d { get; set; }

        /// <summary>
        /// -U: login user
        /// </summary>
        public string U { get; set; }

        /// <summary>
        /// -P: login password
        /// </summary>
        public string P { get; set; }

        /// <summary>
        /// -i: script files, separated by ';'
        /// </summary>
        public string i { get; set; }

        /// <summary>
        /// -v: name=value variables
        /// </summary>
        public string v { get; set; }
    }
}
