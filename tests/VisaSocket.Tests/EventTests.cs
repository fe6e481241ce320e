/*
 * Checks PXI interrupt events and peer-to-peer transfers for sessions opened through StandIn. A
 * value written to InterruptRegister in Bar0 raises the interrupt, and the written value comes
 * back as the event's context. The event reaches an installed handler or a queue read by
 * WaitOnEvent, depending on the EventMechanism enabled. The peer tests copy from one session's
 * Bar0 into another's, then check the copied bytes, the job id and the codes of the wait,
 * terminate and disable calls. In those codes 0 means success and a negative value failure.
 */
namespace VisaSocket.Tests
{
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Keysight.ModularInstruments.Common.IO;
    using Xunit;

    /// <summary>
    /// Events and peer-to-peer transfers.
    /// </summary>
    public class EventTests
    {
        private const short Bar0 = StandIn.Bar0;
        private const int InterruptRegister = 0x200;
        /// <summary>
        /// Event type passed to every peer-transfer event call and expected back in outEventType.
        /// </summary>
        private const int PeerEvent = 0x3FFF20F0;

        [Fact]
        public void HandlerIsCalledForTheInterrupt()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            // The handler adds each call here, so the test can wait up to a timeout for one to
            // arrive and fail if none does.
            var calls = new BlockingCollection<int[]>();
            // Passed as a method group: each pass makes a new delegate of the same method.
            int Handler(int vi, int eventType, int context, int userHandle)
            {
                calls.Add(new[] { vi, eventType, context, userHandle });
                return 0;
            }

            // The handler is installed with user handle 77 but is only called after the Handler
            // mechanism is enabled.
            session.InstallHandler(VisaEvents.PxiInterrupt, Handler, 77);
            session.EnableEvent(VisaEvents.PxiInterrupt, EventMechanism.Handler);
            session.Out32(Bar0, InterruptRegister, 5);
            int[] call;
            Assert.True(calls.TryTake(out call, 5000));
            // The expected call holds the session's ID, the event type, the written value 5 as
            // context, and 77 as the user handle.
            Assert.Equal(new[] { session.SessionID, (int)VisaEvents.PxiInterrupt, 5, 77 }, call);

            session.DisableEvent(VisaEvents.PxiInterrupt, EventMechanism.Handler);
            session.Out32(Bar0, InterruptRegister, 6);
            // In32 waits for its reply after the write, so the 300 ms check for no call starts
            // only after that round trip.
            session.In32(Bar0, InterruptRegister);
            Assert.False(calls.TryTake(out call, 300));

            session.EnableEvent(VisaEvents.PxiInterrupt, EventMechanism.Handler);
            // A new delegate of the same method with the same handle 77 must remove the handler,
            // since the write of 7 then gives no call even though the event stays enabled.
            session.UninstallHandler(VisaEvents.PxiInterrupt, Handler, 77);
            session.Out32(Bar0, InterruptRegister, 7);
            session.In32(Bar0, InterruptRegister);
            Assert.False(calls.TryTake(out call, 300));
        }

        [Fact]
        public void WaitOnEventReturnsOnceTheEventWasRaised()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            // A second, non-exclusive session on the same resource raises the interrupt, so the
            // event reaches the first session from another connection.
            using var other = standIn.Open(StandIn.First, exclusive: false);

            session.EnableEvent(VisaEvents.PxiInterrupt, EventMechanism.Queue);
            session.In32(Bar0, InterruptRegister);
            other.Out32(Bar0, InterruptRegister, 1);
            // The test passes if WaitOnEvent returns within 2000 ms instead of throwing.
            session.WaitOnEvent(VisaEvents.PxiInterrupt, 2000);
        }

        [Fact]
        public void WaitOnEventWithNothingRaisedTimesOut()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            session.EnableEvent(VisaEvents.PxiInterrupt, EventMechanism.Queue);

            var clock = Stopwatch.StartNew();
            // With nothing raised, WaitOnEvent throws IOException once its 300 ms run out.
            // Requiring at least 250 ms allows for timer slack while showing that the call waited
            // rather than failing at once.
            Assert.Throws<IOException>(() => session.WaitOnEvent(VisaEvents.PxiInterrupt, 300));
            Assert.True(clock.ElapsedMilliseconds >= 250);
        }

        [Fact]
        public void PeerTransferCopiesAndReportsItsJob()
        {
            using var standIn = new StandIn();
            using var source = standIn.Open(StandIn.First);
            using var destination = standIn.Open(StandIn.Second);
            int vi = source.SessionID;
            // Bytes 1 to 64 go to the source's Bar0 at 0x500 and are expected later at the
            // destination's Bar0 at 0x600.
            byte[] data = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();
            source.MoveOut8(Bar0, 0x500, data.Length, data);

            Assert.Equal(0, source.EnableEventPeerTransfer(vi, PeerEvent, 1, 0));
            int jobId;
            // Arguments are the source session, Bar0 and offset 0x500, then the destination's
            // session ID, Bar0 and offset 0x600, then the length; a started job gets a nonzero
            // jobId.
            Assert.Equal(0, source.StartPeerTransferAsync(vi, vi, Bar0, 0x500, destination.SessionID, Bar0, 0x600, data.Length, out jobId));
            Assert.NotEqual(0, jobId);
            Assert.Equal(data, destination.MoveIn8(Bar0, 0x600, data.Length));
            int outEventType = 0;
            int jobStatus;
            // The wait fills outEventType with the event type and jobStatus with the job's status,
            // 0 here.
            Assert.Equal(0, source.WaitOnEventPeerTransfer(vi, PeerEvent, 1000, ref outEventType, out jobStatus));
            Assert.Equal(PeerEvent, outEventType);
            Assert.Equal(0, jobStatus);

            source.StartPeerTransferAsync(vi, vi, Bar0, 0x500, destination.SessionID, Bar0, 0x700, 8, out jobId);
            // Terminating the second job returns 0, and terminating the same id again returns a
            // negative code.
            Assert.Equal(0, source.TerminatePeerTransfer(vi, 0, jobId));
            Assert.True(source.TerminatePeerTransfer(vi, 0, jobId) < 0);
            outEventType = 0;
            // After the termination no event is waiting: the wait fails and leaves outEventType at
            // its 0.
            Assert.True(source.WaitOnEventPeerTransfer(vi, PeerEvent, 100, ref outEventType, out jobStatus) < 0);
            Assert.Equal(0, outEventType);
            // Once the event is disabled, waiting on it fails as well.
            Assert.Equal(0, source.DisableEventPeerTransfer(vi, PeerEvent, 1));
            Assert.True(source.WaitOnEventPeerTransfer(vi, PeerEvent, 100, ref outEventType, out jobStatus) < 0);
        }

        [Fact]
        public void PeerTransferWithAnUnknownSessionFails()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            int vi = session.SessionID;
            // Before any peer call the error description is the empty string.
            Assert.Equal(string.Empty, session.LastPeerTansferErrorDescription(vi));

            int jobId;
            // 987654 names no open session: the start fails, jobId stays 0, the description names
            // that ID, and enabling the event on it fails too.
            Assert.True(session.StartPeerTransferAsync(vi, vi, Bar0, 0, 987654, Bar0, 0, 16, out jobId) < 0);
            Assert.Equal(0, jobId);
            Assert.Contains("987654", session.LastPeerTansferErrorDescription(vi));
            Assert.True(session.EnableEventPeerTransfer(987654, PeerEvent, 1, 0) < 0);
        }
    }
}
