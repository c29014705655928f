// Stand-in for the main program's licence state (LannezoAutoSums), which this library only reads.
// No licence can be had here: every module answers not valid and no standard hardware is licensed.
// Nothing in it can be set to valid; only IsDatabaseOpen is the caller's to set.
using SolreVik;

namespace LANNEZO3
{
    public class LannezoAutoSums
    {
        public class Module
        {
            public bool Valid
            {
                get { return false; }
            }
        }

        public readonly Module Finance = new Module();
        public readonly Module UserImportDriver = new Module();
        public readonly Module StatImportDriver = new Module();
        public readonly Module BtrImportDriver = new Module();

        public StdHardwareType ValidStdHardwares
        {
            get { return 0; }
        }

        public bool IsDatabaseOpen { get; set; }
    }
}
