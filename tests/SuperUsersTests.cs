using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using MinoTia.Security.Authentication;
using Stubs;
using Xunit;

namespace MinoTia.Security.Tests
{
    // Runs the super users' jobs against the SQL Server stand-in on the port of tests/App.config.
    public class SuperUsersTests : IDisposable
    {
        private readonly SqlServer _server = new SqlServer(14331);
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriterTraceListener _listener;

        public SuperUsersTests()
        {
            _listener = new TextWriterTraceListener(_output);
            // Trace.Listeners is process-wide, so the listener must be removed in Dispose, or
            // later tests would keep writing into this test's output.
            Trace.Listeners.Add(_listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_listener);
            _server.Stop();
        }

        [Fact]
        public void InsertSuperUsersRemovesEveryEarlierSuperUser()
        {
            Guid otherRole = Guid.NewGuid();
            _server.UserRoles.Add(("S-1-5-21-1", SqlServer.SuperUsersId));
            _server.UserRoles.Add(("S-1-5-21-2", SqlServer.SuperUsersId));
            _server.UserRoles.Add(("S-1-5-21-1", otherRole));
            _server.Start();

            Utils.InsertSuperUsers();

            // Both super-user rows go, but the row that links the same SID to another role stays,
            // so the delete is done per role and not per user.
            Assert.Equal(new[] { ("S-1-5-21-1", otherRole) }, _server.UserRoles);
        }

        [Fact]
        public void InsertSuperUsersThrowsWithoutTheSuperUsersRole()
        {
            _server.Roles.Clear();
            _server.Start();

            // With the Roles table empty, the role lookup returns no rows, and InsertSuperUsers is
            // expected to throw this exact message.
            Exception e = Assert.Throws<Exception>(() => Utils.InsertSuperUsers());
            Assert.Equal("SuperUsers role does not exist in the database!", e.Message);

            // in the background the error is traced and ends the work, and the process goes on
            Utils.StartInsertSuperUsers(TimeSpan.FromMilliseconds(200));
            for (int i = 0; i < 100 && !_output.ToString().Contains(e.Message); i++)
                Thread.Sleep(100);
            Assert.Contains(e.Message, _output.ToString());
        }

        [Fact]
        public void StartInsertSuperUsersRetriesUntilTheDatabaseAnswers()
        {
            _server.UserRoles.Add(("S-1-5-21-1", SqlServer.SuperUsersId));
            // The server has not been started yet, so the first attempts cannot connect, and the
            // test waits for "SQLException" to show up in the traced text.
            Utils.StartInsertSuperUsers(TimeSpan.FromMilliseconds(200));
            for (int i = 0; i < 100 && !_output.ToString().Contains("SQLException"); i++)
                Thread.Sleep(100);
            Assert.Contains("SQLException", _output.ToString());

            // Starting the server lets a later retry get through, and the test then waits for that
            // retry to empty UserRoles.
            _server.Start();
            for (int i = 0; i < 100 && _server.UserRoles.Count > 0; i++)
                Thread.Sleep(100);
            Assert.Empty(_server.UserRoles);
        }
    }
}
