/*
 * Points the library at the configuration folder named by the first argument, then loads the
 * connection, standard hardware, file driver and forward tables in turn. For each row it prints
 * the type, the address or ID and the check result. ConfigDir must be set before any load, since
 * the tables are read from it. The new LannezoAutoSums reports a closed database, so file drivers
 * are checked only for their folder.
 */
using System;
using LANNEZO3;
using SolreVik;

// Does the main program's part: points the library at a configuration folder and checks each entry,
// with no licensed type and no database open.
public static class Program
{
    public static void Main(string[] args)
    {
        DriverConfigXml.ConfigDir = args[0];
        var autoSums = new LannezoAutoSums();

        foreach (DataSetDriverConfig.DbOrderManagerRow row in DriverConfigXml.TryLoadConnectionsXml().Rows)
        {
            // A null result from the connection check prints as OK; otherwise the returned message
            // text is shown.
            Console.WriteLine("Connection {0} {1}: {2}", (HardwareConnectionTypes)row.HardwareConnection, row.HardwareAddress, DriverConfigXml.IsHardwareConnectionValid(row, 0) ?? "OK");
        }
        foreach (DataSetDriverConfig.DbStdHardwareManagerRow row in DriverConfigXml.TryLoadHardwareXml().Rows)
        {
            Console.WriteLine("Hardware {0} {1}: {2}", (StdHardwareType)row.HardwareConnection, row.HardwareID, DriverConfigXml.IsStandardHardwareValid(row, autoSums));
        }
        foreach (DataSetDriverConfig.DbFileManagerRow row in DriverConfigXml.LoadFileDriverXml().Rows)
        {
            Console.WriteLine("File driver {0} {1}: {2}", (FileDriverTypes)row.HardwareConnection, row.HardwareAddress, DriverConfigXml.IsFileDriverValid(row, autoSums, autoSums.IsDatabaseOpen));
        }
        foreach (DataSetDriverConfig.DbForwardManagerRow row in DriverConfigXml.LoadForwardsXml().Rows)
        {
            Console.WriteLine("Forward {0}: {1}", (ForwardConnectionTypes)row.HardwareConnection, DriverConfigXml.IsForwardConnectionValid(row, 0));
        }
    }
}
