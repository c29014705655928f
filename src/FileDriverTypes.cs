/*
 * Numbers the four file-watcher drivers from 1; type 0 is not valid.
 */
namespace SolreVik
{
    public enum FileDriverTypes
    {
        FinanceImportFileWatcherDriver = 1,
        UserImportFileWatcherDriver = 2,
        StatImportFileWatcherDriver = 3,
        BtrImportFileWatcherDriver = 4,
    }
}
