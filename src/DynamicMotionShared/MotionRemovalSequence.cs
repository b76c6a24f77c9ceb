using System.Collections.Generic;
using System.Linq;

namespace DynamicMotionShared
{
    /// <summary>
    /// The server's record of one removal job: phase 0 asks the root's owner to prepare, phases 1..n
    /// remove the members one at a time, and the last phase removes the root. Each phase is sent to
    /// one owner and only that owner's reply for that phase is accepted.
    /// </summary>
    internal sealed class MotionRemovalSequence
    {
        private readonly List<ZDOID> members;
        private readonly ZDOID root;
        private long scheduledOwner;
        private bool stopped;

        internal string Token { get; }
        internal long RootOwner { get; }
        internal int Phase { get; private set; }
        internal bool Begun { get; private set; }
        /// <summary>
        /// True from scheduling a phase until it is acknowledged (phase 0) or its target is seen gone.
        /// </summary>
        internal bool Waiting { get; private set; }

        internal MotionRemovalSequence(string token, long rootOwner, ZDOID rootId, IEnumerable<ZDOID> memberIds)
        {
            Token = token;
            RootOwner = rootOwner;
            root = rootId;
            members = memberIds.ToList();
        }

        /// <summary>
        /// The object the current phase removes: a member, then the root; none before the job begins.
        /// </summary>
        internal ZDOID Current => Phase >= 1 && Phase <= members.Count ? members[Phase - 1]
            : Phase == members.Count + 1 ? root : ZDOID.None;

        /// <summary>
        /// Sends the current phase to the given owner; an object without an owner can't be scheduled.
        /// </summary>
        internal bool Schedule(long owner)
        {
            if (stopped || owner == 0L) return false;
            scheduledOwner = owner;
            Waiting = true;
            return true;
        }

        internal bool AcceptReply(long sender, string token, int phase) =>
            !stopped && Waiting && token == Token && phase == Phase && sender == scheduledOwner;

        internal bool BeginAcknowledged(long sender, string token, int phase)
        {
            if (Begun || phase != 0 || !AcceptReply(sender, token, phase)) return false;
            Begun = true;
            Waiting = false;
            Phase = 1;
            return true;
        }

        internal void ObserveRemoved(ZDOID id)
        {
            if (!Begun || stopped || !Waiting || id != Current) return;
            Waiting = false;
            Phase++;
        }

        /// <summary>
        /// The saved members still to remove must be exactly the given ones, in any order.
        /// </summary>
        internal bool MatchesRemaining(IEnumerable<ZDOID> ids)
        {
            HashSet<ZDOID> remaining = new HashSet<ZDOID>(members.Skip(System.Math.Max(0, Phase - 1)));
            return remaining.SetEquals(ids);
        }

        internal bool CheckOwner(long owner) => owner == RootOwner;

        internal void Stop()
        {
            stopped = true;
            Waiting = false;
        }
    }
}
