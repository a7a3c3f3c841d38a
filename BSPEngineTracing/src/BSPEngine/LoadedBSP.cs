namespace BSPEngine
{
    /// <summary>
    /// A board support package as the IDE loaded it from its folder.
    /// </summary>
    public class LoadedBSP
    {
        public class LoadedDebugMethod
        {
            /// <summary>
            /// The folder of the debug method's package (its tools and scripts).
            /// </summary>
            public string Directory;
        }

        public class LoadedMCU
        {
            public MCU ExpandedMCU;
        }
    }

    public class MCU
    {
        public string ID;
    }
}
