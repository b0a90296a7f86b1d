using System;

namespace WelriLix.Helpers
{
    /// <summary>Locks sign-in for a while after too many failed attempts in a row.</summary>
    public class LoginThrottle
    {
        private readonly int _maxFailures;
        private readonly TimeSpan _lockDuration;
        private int _failures;
        private DateTime? _lockedUntil;

        public LoginThrottle(int maxFailures, int lockSeconds = 30)
        {
            _maxFailures = maxFailures;
            _lockDuration = TimeSpan.FromSeconds(lockSeconds);
        }

        /// <summary>Whole seconds (rounded up) until sign-in is allowed again; 0 when not locked.</summary>
        public int LockedSecondsRemaining(DateTime now)
            => _lockedUntil is { } until && until > now ? (int)Math.Ceiling((until - now).TotalSeconds) : 0;

        /// <summary>Counts a failure and returns the attempts left; 0 means this failure started the lockout.</summary>
        public int RecordFailure(DateTime now)
        {
            _failures++;
            if (_failures < _maxFailures) return _maxFailures - _failures;
            _failures = 0;
            _lockedUntil = now + _lockDuration;
            return 0;
        }

        public void RecordSuccess()
        {
            _failures = 0;
            _lockedUntil = null;
        }
    }
}
