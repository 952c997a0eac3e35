/*
 * Checks LoginModel and AccountManager without a server: which settings make an account testable,
 * how edits reset the tested mark, the fallbacks for intervals, how store names are formed and how
 * account selection moves.
 */
using System;
using EmailClient.Model;
using Xunit;

namespace EmailClient.Tests
{
    public class LoginModelTests
    {
        /// <summary>
        /// All five settings that IsCanTest needs are filled, so each case changes exactly one of
        /// them.
        /// </summary>
        static LoginModel Complete()
        {
            return new LoginModel
            {
                InComingMailServer = "imap.example.com",
                OutGoingMailServer = "smtp.example.com",
                DisplayName = "Tester",
                User = "tester@example.com",
                Password = "secret"
            };
        }

        [Fact]
        public void IsCanTestNeedsAllFiveSettingsAndEveryEditClearsIsTested()
        {
            Action<LoginModel, string>[] setters =
            {
                (m, v) => m.InComingMailServer = v,
                (m, v) => m.OutGoingMailServer = v,
                (m, v) => m.DisplayName = v,
                (m, v) => m.User = v,
                (m, v) => m.Password = v
            };
            Assert.True(Complete().IsCanTest);
            // For each setter, an empty value makes IsCanTest false and a new non-empty value
            // makes it true again, and both edits clear IsTested even though it was set just
            // before.
            foreach (var set in setters)
            {
                var model = Complete();
                model.IsTested = true;
                set(model, "");
                Assert.False(model.IsCanTest);
                Assert.False(model.IsTested);

                model.IsTested = true;
                set(model, "changed");
                Assert.True(model.IsCanTest);
                Assert.False(model.IsTested);
            }
        }

        [Fact]
        public void IntervalsBelowOneFallBack()
        {
            // 0 falls back to 5 and -3 to 60, while 1 is kept below, so 1 is the smallest value
            // accepted.
            var model = new LoginModel { UpdateInterval = 0, FilterDayInterval = -3 };
            Assert.Equal(5, model.UpdateInterval);
            Assert.Equal(60, model.FilterDayInterval);

            model.UpdateInterval = 1;
            model.FilterDayInterval = 1;
            Assert.Equal(1, model.UpdateInterval);
            Assert.Equal(1, model.FilterDayInterval);
        }

        [Fact]
        public void StoreNamesIgnoreCaseAndNeedServerAndUser()
        {
            // Changing only the case of server and user gives the same names; another user gives a
            // different file name.
            var lower = new LoginModel { InComingMailServer = "imap.example.com", User = "tester@example.com" };
            var upper = new LoginModel { InComingMailServer = "IMAP.Example.com", User = "Tester@Example.com" };
            var other = new LoginModel { InComingMailServer = "imap.example.com", User = "other@example.com" };
            Assert.Equal(lower.StoreFileName, upper.StoreFileName);
            Assert.Equal(lower.StoreFolderName, upper.StoreFolderName);
            Assert.NotEqual(lower.StoreFileName, other.StoreFileName);

            // Without a server there is no file name, and without a user no folder name.
            Assert.Null(new LoginModel { User = "tester@example.com" }.StoreFileName);
            Assert.Null(new LoginModel { InComingMailServer = "imap.example.com" }.StoreFolderName);
        }

        [Fact]
        public void SelectAccountLeavesExactlyOneAccountSelected()
        {
            var manager = new AccountManager();
            var first = new LoginModel { User = "a" };
            var second = new LoginModel { User = "b" };
            manager.Accounts.Add(first);
            manager.Accounts.Add(second);

            // Selecting second after first moves the selection rather than adding to it.
            manager.SelectAccountCommand.Execute(first);
            manager.SelectAccountCommand.Execute(second);

            Assert.False(first.IsSelected);
            Assert.True(second.IsSelected);
            Assert.Same(second, manager.SelectedAccount);
        }
    }
}
