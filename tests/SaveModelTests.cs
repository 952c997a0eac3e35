/*
 * Exercises SaveModel's storage under a temporary BaseDir: the account list, a saved model's
 * folders, recovery from missing or unreadable files, per-mail content and the first line of
 * start.ini. xUnit builds a new instance for each test, so each test gets an empty folder that
 * Dispose then deletes.
 */
using System;
using System.IO;
using EmailClient.Model;
using EmailClient.ViewModel;
using Xunit;

namespace EmailClient.Tests
{
    /// <summary>
    /// BaseDir is static, so every case that uses it stays in this one class.
    /// </summary>
    public class SaveModelTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "savemodel-" + Guid.NewGuid().ToString("N"));

        public SaveModelTests()
        {
            Directory.CreateDirectory(_dir);
            SaveModel.BaseDir = _dir;
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void AccountListSurvivesWithoutItsSelection()
        {
            var manager = new AccountManager();
            // Every flag is set true before saving; after loading, IsCurrent and IsEnabled are
            // still true but IsSelected is false, so selection is not kept.
            manager.Accounts.Add(new LoginModel { User = "tester", Password = "secret", IsCurrent = true, IsSelected = true, IsEnabled = true });
            SaveModel.SaveAccountManager(manager);

            var loaded = SaveModel.LoadAccountManager().Accounts[0];
            Assert.Equal("tester", loaded.User);
            Assert.Equal("secret", loaded.Password);
            Assert.True(loaded.IsCurrent);
            Assert.True(loaded.IsEnabled);
            Assert.False(loaded.IsSelected);
        }

        [Fact]
        public void FoldersSurviveSaveAndLoad()
        {
            var model = new SaveModel();
            model.Folders.Add(new FolderViewModel { Name = "INBOX" });
            model.Folders.Add(new FolderViewModel { Name = "Custom", IsCustomFolder = true });
            SaveModel.Save(model, "account.bin");

            var loaded = SaveModel.Load("account.bin").Folders;
            Assert.Equal(2, loaded.Count);
            // Order and the custom-folder flag both come back: Custom is still second.
            Assert.Equal("Custom", loaded[1].Name);
            Assert.True(loaded[1].IsCustomFolder);
        }

        [Fact]
        public void MissingOrCorruptFilesGiveEmptyModels()
        {
            Assert.Empty(SaveModel.Load("missing.bin").Folders);
            Assert.Empty(SaveModel.LoadAccountManager().Accounts);

            // Text that isn't a saved model must give the same empty result as a missing file, not
            // an exception.
            File.WriteAllText(Path.Combine(_dir, "corrupt.bin"), "not a saved model");
            File.WriteAllText(Path.Combine(_dir, "mgr.bin"), "not a saved manager");
            Assert.Empty(SaveModel.Load("corrupt.bin").Folders);
            Assert.Empty(SaveModel.LoadAccountManager().Accounts);
        }

        [Fact]
        public void MailContentIsSavedOverwrittenReadAndDeleted()
        {
            // A fresh GUID key starts with no content.
            var key = Guid.NewGuid();
            Assert.False(SaveModel.IsHaveMailContent(key, "store"));

            SaveModel.SaveMailContent(key, "store", "first body");
            // The second save replaces the first, so the content read back is second alone.
            SaveModel.SaveMailContent(key, "store", "second");
            Assert.True(SaveModel.IsHaveMailContent(key, "store"));
            Assert.Equal("second", SaveModel.GetMailContent(key, "store"));

            SaveModel.DeleteMailContent(key, "store");
            Assert.False(SaveModel.IsHaveMailContent(key, "store"));
        }

        [Fact]
        public void GetParameterReadsTheFirstLineOfStartIni()
        {
            // Without start.ini the result is null; with two lines, only first is returned.
            Assert.Null(SaveModel.GetParameter());
            File.WriteAllText(Path.Combine(_dir, "start.ini"), "first\nsecond\n");
            Assert.Equal("first", SaveModel.GetParameter());
        }
    }
}
