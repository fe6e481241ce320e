/*
 * Exercises VisaSocketSession against the in-process server built by StandIn, with one test per
 * area: resource search, open/reset/close, locking, attributes, slot and trigger-bus fallbacks,
 * 64-bit I/O and session sharing. Each test builds a fresh StandIn and disposes it with `using`.
 * Sessions come either unopened from Connect or already opened from Open. Assertions check both
 * the client-side properties and, where the effect can lag, the server's own view through
 * Eventually.
 */
namespace VisaSocket.Tests
{
    using System.IO;
    using System.Linq;
    using Keysight.ModularInstruments.Common.IO;
    using Xunit;

    /// <summary>
    /// Finding, opening, locking, attributes and shared sessions.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void FindResourcesMatchesTheVisaFilter()
        {
            using var standIn = new StandIn();
            using var session = standIn.Connect();

            // The filter is matched case-insensitively: "pxi1::9?*" still selects Second, while
            // the GPIB pattern matches neither PXI module.
            Assert.Equal(new[] { StandIn.First, StandIn.Second }, session.FindResources("PXI?*INSTR"));
            Assert.Equal(new[] { StandIn.Second }, session.FindResources("pxi1::9?*"));
            Assert.Empty(session.FindResources("GPIB?*INSTR"));
        }

        [Fact]
        public void OpenResetAndClose()
        {
            using var standIn = new StandIn();
            using var session = standIn.Connect();

            // The timeout passed to Open becomes the session's timeout, and Reset later restores
            // it (1500) after it was changed to 10.
            session.Open(StandIn.First, 1500, false);
            Assert.NotEqual(0, session.SessionID);
            Assert.True(session.IsOpen);
            Assert.Equal(StandIn.First, session.ResourceDescriptor);
            Assert.Equal(1500, session.Timeout);
            session.Timeout = 10;
            session.Reset();
            Assert.Equal(1500, session.Timeout);

            session.Close();
            Assert.False(session.IsOpen);
        }

        [Fact]
        public void OpenOfAnUnknownResourceThrows()
        {
            using var standIn = new StandIn();
            using var session = standIn.Connect();

            // A failed Open leaves the session closed, but the connection stays usable: the next
            // search still finds both modules.
            Assert.Throws<IOException>(() => session.Open("PXI7::1-0.0::INSTR", 1000, false));
            Assert.False(session.IsOpen);
            Assert.Equal(2, session.FindResources("PXI?*INSTR").Count());
        }

        [Fact]
        public void LockAndUnlock()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First, exclusive: false);
            Assert.False(session.IsSessionLocked);

            // A shared lock with an explicit key returns that key, and unlocking clears
            // SharedLockKey to an empty string.
            Assert.Equal("shared-key", session.LockSession(false, 1000, "shared-key"));
            Assert.True(session.IsSessionLocked);
            Assert.Equal("shared-key", session.SharedLockKey);
            session.UnlockSession();
            Assert.False(session.IsSessionLocked);
            Assert.Equal(string.Empty, session.SharedLockKey);

            // With an empty requested key, the lock returns a nonempty key, and SharedLockKey then
            // holds that key.
            string newKey = session.LockSession(false, 1000, string.Empty);
            Assert.NotEmpty(newKey);
            Assert.Equal(newKey, session.SharedLockKey);

            // StandIn.Open defaults to exclusive, so the new session is already locked when it is
            // opened.
            using var exclusive = standIn.Open(StandIn.Second);
            Assert.True(exclusive.IsSessionLocked);
        }

        [Fact]
        public void LockingAClosedSessionThrows()
        {
            using var standIn = new StandIn();
            using var session = standIn.Connect();

            // Locking is refused on a session that was never opened, and the failed call leaves no
            // lock state behind.
            Assert.Throws<IOException>(() => session.LockSession(true, 1000, string.Empty));
            Assert.False(session.IsSessionLocked);
        }

        [Fact]
        public void AnExclusiveLockShutsOutOtherSessions()
        {
            using var standIn = new StandIn();
            using var holder = standIn.Open(StandIn.First, exclusive: false);
            using var other = standIn.Open(StandIn.First, exclusive: false);
            using var third = standIn.Connect();
            // While the holder keeps an exclusive lock, other sessions fail both a shared lock and
            // an exclusive Open of the same module.
            holder.LockSession(true, 1000, string.Empty);

            Assert.Throws<IOException>(() => other.LockSession(false, 100, "key"));
            Assert.False(other.IsSessionLocked);
            Assert.Throws<IOException>(() => third.Open(StandIn.First, 1000, false, true));
            Assert.False(third.IsOpen);

            holder.UnlockSession();
            // The holder makes one more read after unlocking, before the other session asks for
            // the lock.
            holder.In32(StandIn.Bar0, 0);
            // An exclusive lock returns an empty key, unlike a shared lock.
            Assert.Equal(string.Empty, other.LockSession(true, 100, string.Empty));
            Assert.True(other.IsSessionLocked);
        }

        [Fact]
        public void AttributesAndModuleIdentity()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);

            string name;
            // These values match the arguments StandIn gives First's Module: name, model code
            // 0x1234, slot 4 and trigger bus 3.
            session.GetSessionAttribute(AgVisa32.VI_ATTR_MODEL_NAME, out name);
            Assert.Equal("TestDigitizer", name);
            Assert.Equal("TestDigitizer", session.ModelName);
            Assert.Equal(0x1234, session.ModelCode);
            Assert.Equal(4, session.SlotNumber);
            Assert.Equal(3, session.TriggerBusNumber);

            // Each width keeps its value and sign on the round trip. The untyped getter returns
            // the int attribute as 123456.
            session.SetSessionAttribute(0x3FFF0100, (short)-7);
            session.SetSessionAttribute(0x3FFF0101, 123456);
            session.SetSessionAttribute(0x3FFF0102, 0x123456789AL);
            short s;
            int i;
            long l;
            session.GetSessionAttribute(0x3FFF0100, out s);
            session.GetSessionAttribute(0x3FFF0101, out i);
            session.GetSessionAttribute(0x3FFF0102, out l);
            Assert.Equal(-7, s);
            Assert.Equal(123456, i);
            Assert.Equal(0x123456789AL, l);
            Assert.Equal(123456, session.GetSessionAttribute(0x3FFF0101));

            // Each DMA property reads back the value just written, and DmaEnabled can be switched
            // off again.
            session.DmaEnabled = true;
            session.DmaSourceIncrement = 1;
            session.DmaDestinationIncrement = 2;
            session.DmaReadThreshold = 64;
            session.DmaWriteThreshold = 128;
            session.DmaChannel = 3;
            Assert.True(session.DmaEnabled);
            Assert.Equal(1, session.DmaSourceIncrement);
            Assert.Equal(2, session.DmaDestinationIncrement);
            Assert.Equal(64, session.DmaReadThreshold);
            Assert.Equal(128, session.DmaWriteThreshold);
            Assert.Equal(3, session.DmaChannel);
            session.DmaEnabled = false;
            Assert.False(session.DmaEnabled);
        }

        [Fact]
        public void SlotAndTriggerBusFallBacks()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.Second);

            // The module reports slot -1: the slot comes from the low 5 bits of the slot register.
            session.Out32(StandIn.Bar0, 0x430, 0x47);
            // 0x47 & 0x1F = 0x07, so the slot is 7, while the trigger bus still comes from the
            // module (6).
            Assert.Equal(7, session.SlotNumber);
            Assert.Equal(6, session.TriggerBusNumber);

            session.Close();
            // Delegates set while the session is closed take over after reopening, replacing both
            // the register fallback and the module values.
            session.SlotNumberMethod = () => 12;
            session.TriggerBusNumberMethod = () => 5;
            session.Open(StandIn.Second, 1000, false);
            Assert.Equal(12, session.SlotNumber);
            Assert.Equal(5, session.TriggerBusNumber);
        }

        [Fact]
        public void Is64BitIoSupportedReachesTheServer()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            Assert.True(session.Is64BitIoSupported);
            // The server's view is polled instead of asserted once, so a delay before the server
            // sees the change does not fail the test.
            StandIn.Eventually(() => standIn.Server.Is64BitIoSupported(session.SessionID));

            session.Is64BitIoSupported = false;
            StandIn.Eventually(() => !standIn.Server.Is64BitIoSupported(session.SessionID));
        }

        [Fact]
        public void SessionsShareOneConnection()
        {
            using var standIn = new StandIn();
            // first is not in a `using` block because the test disposes both sessions explicitly,
            // in order, to observe the connection count.
            var first = standIn.Open(StandIn.First);
            // The new session shares first's Resource but starts closed until it opens its own
            // module.
            ISession second = first.CreateSession();
            Assert.Same(first.Resource, second.Resource);
            Assert.False(second.IsOpen);

            second.Open(StandIn.Second, 1000, false);
            Assert.NotEqual(first.SessionID, second.SessionID);
            // Two open sessions still use a single server connection.
            Assert.Equal(1, standIn.Server.ConnectionCount);
            // The same BAR0 offset keeps separate values per session, since each session addresses
            // a different module.
            first.Out32(StandIn.Bar0, 0x40, 111);
            second.Out32(StandIn.Bar0, 0x40, 222);
            Assert.Equal(111, first.In32(StandIn.Bar0, 0x40));
            Assert.Equal(222, second.In32(StandIn.Bar0, 0x40));

            // Disposing the created session closes only that session. The first keeps its data and
            // the shared connection.
            second.Dispose();
            Assert.False(second.IsOpen);
            Assert.Equal(111, first.In32(StandIn.Bar0, 0x40));
            Assert.Equal(1, standIn.Server.ConnectionCount);

            first.Dispose();
            StandIn.Eventually(() => standIn.Server.ConnectionCount == 0);
        }
    }
}
