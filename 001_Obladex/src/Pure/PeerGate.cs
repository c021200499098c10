/*
 * The two rules a connection's traffic passes before a channel sees it: PeerGate says whether a
 * message may cross a connection at all, and ByteBucket is the sender's byte budget, refilled at a
 * steady rate up to a burst.
 */
using System;

namespace Obladex.Pure
{
    public static class PeerGate
    {
        /// <summary>
        /// Messages only go between a server and a client. A handshake channel may talk as soon
        /// as the connection exists; every other channel waits until the game accepted the peer.
        /// </summary>
        public static bool Allowed(bool localIsServer, bool remoteIsServer, bool remoteReady, bool handshake)
        {
            if (localIsServer == remoteIsServer) return false;
            return handshake || remoteReady;
        }
    }

    /// <summary>Starts full; refills at BytesPerSecond up to BurstBytes.</summary>
    public sealed class ByteBucket
    {
        private readonly double _perSecond;
        private readonly double _burst;
        private double _tokens;
        private double _last;

        public ByteBucket(double bytesPerSecond, double burstBytes, double now)
        {
            _perSecond = bytesPerSecond;
            _burst = burstBytes;
            _tokens = burstBytes;
            _last = now;
        }

        /// <summary>Takes the bytes when the budget holds them; otherwise takes nothing.</summary>
        public bool TryTake(int bytes, double now)
        {
            if (now > _last)
            {
                _tokens = Math.Min(_burst, _tokens + (now - _last) * _perSecond);
                _last = now;
            }
            if (bytes > _tokens) return false;
            _tokens -= bytes;
            return true;
        }
    }
}
