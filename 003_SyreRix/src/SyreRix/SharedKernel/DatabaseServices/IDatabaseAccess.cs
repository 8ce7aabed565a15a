namespace SyreRix.SharedKernel.DatabaseServices
{
    public interface IDatabaseAccess
    {
        /// <summary>
        /// Path of the app's SQLite database file.
        /// </summary>
        string DatabasePath();
    }
}
