using System.IO;

namespace TubeBase
{
    /// <summary>
    /// Keeps a copy of a settings file in the sub-folder "Backup" of its folder, and restores the file from it.
    /// </summary>
    public class BackupFileHandler
    {
        public const string BackupDirectoryName = "Backup";

        private readonly string filePath;

        public BackupFileHandler(string aDirectory, string aFileName)
        {
            filePath = Path.Combine(aDirectory, aFileName);
            BackupDirectory = Path.Combine(aDirectory, BackupDirectoryName);
            BackupFilePath = Path.Combine(BackupDirectory, aFileName);
        }

        public string BackupDirectory { get; }

        public string BackupFilePath { get; }

        /// <summary>
        /// Copies the file into the backup folder, replacing an older copy.
        /// </summary>
        public void CreateBackupFile()
        {
            Directory.CreateDirectory(BackupDirectory);
            File.Copy(filePath, BackupFilePath, true);
        }

        /// <summary>
        /// Copies the backup over the file.
        /// </summary>
        public void RestoreBackupFile()
        {
            File.Copy(BackupFilePath, filePath, true);
        }
    }
}
