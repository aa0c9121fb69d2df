/*
 * Tracks WeaverEditor teleports in progress, keyed by flight id, and each player's saved return
 * point. A flight is staged, can be dispatched until its dispatch deadline, and is completed by a
 * call whose player, peer and token all match. A successful outbound trip saves the origin; a
 * successful return trip clears it. A player has at most one flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public sealed class ReturnLedger
    {
        private readonly Dictionary<string, Vec> origins = new Dictionary<string, Vec>();
        private readonly Dictionary<string, Flight> flights = new Dictionary<string, Flight>();
        private sealed class Flight
        {
            public string player, token;
            public long peer;
            public Vec origin;
            public bool returning;
            public double expires;
            public double dispatchExpires;
        }

        public bool Contains(string id) => flights.ContainsKey(id);
        public bool TryGetOrigin(string player, out Vec origin) => origins.TryGetValue(player, out origin);
        public bool Busy(string player) => flights.Values.Any(f => f.player == player);
        public void RequireReady(string player)
        {
            if (Busy(player))
                throw new InvalidOperationException(
                    "Your previous WeaverEditor teleport is still finishing.");
        }

        /// <summary>
        /// Rejects an empty id, player or token, a non-finite origin or deadline, a second flight
        /// for the id or player, and a return with no saved point. A NaN dispatchExpires makes the
        /// dispatch window the whole flight; the window may end earlier, never later.
        /// </summary>
        public void Stage(string id, string player, long peer, string token, Vec origin,
            bool returning, double expires, double dispatchExpires = double.NaN)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(player) ||
                string.IsNullOrEmpty(token) || !origin.Finite || double.IsNaN(expires) ||
                double.IsInfinity(expires))
                throw new InvalidOperationException("Invalid WeaverEditor travel state.");
            if (flights.ContainsKey(id))
                throw new InvalidOperationException(
                    "Your previous WeaverEditor teleport is still finishing.");
            RequireReady(player);
            if (returning && !origins.ContainsKey(player))
                throw new InvalidOperationException("You have no WeaverEditor return point.");
            if (double.IsNaN(dispatchExpires)) dispatchExpires = expires;
            if (double.IsInfinity(dispatchExpires) || dispatchExpires > expires)
                throw new InvalidOperationException("Invalid WeaverEditor travel deadline.");
            flights[id] = new Flight {
                player = player, peer = peer, token = token, origin = origin,
                returning = returning, expires = expires, dispatchExpires = dispatchExpires
            };
        }

        /// <summary>
        /// The window closes at dispatchExpires itself. If staged with expires 100 and no dispatch
        /// deadline, a call at 95 gives 5 seconds remaining and a call at 100 fails.
        /// </summary>
        public bool CanDispatch(
            string id, string player, long peer, string token, double now, out double remaining)
        {
            remaining = 0d;
            if (double.IsNaN(now) || double.IsInfinity(now) ||
                !flights.TryGetValue(id, out Flight flight) || flight.player != player ||
                flight.peer != peer || flight.token != token || now >= flight.dispatchExpires)
                return false;
            remaining = flight.dispatchExpires - now;
            return true;
        }

        /// <summary>
        /// Accepted even at exactly expires. A matching call removes the flight whether or not the
        /// teleport succeeded, but only success changes the saved origin.
        /// </summary>
        public bool Complete(string id, string player, long peer, string token,
            bool success, double now, out bool returning)
        {
            returning = false;
            if (!flights.TryGetValue(id, out Flight flight) || flight.player != player ||
                flight.peer != peer || flight.token != token || now > flight.expires)
                return false;
            flights.Remove(id);
            returning = flight.returning;
            if (success)
            {
                if (returning) origins.Remove(player);
                else origins[player] = flight.origin;
            }
            return true;
        }

        // Prune the ledger without allowing detached players to grow it forever.
        public void Tick(double now, HashSet<string> online)
        {
            // Flights go once past expiry or when their player is not in online. Offline players
            // also lose their return point, so Stage then refuses a return trip until a new
            // outbound one succeeds.
            foreach (string key in flights.Where(p => p.Value.expires < now ||
                     !online.Contains(p.Value.player)).Select(p => p.Key).ToArray())
                flights.Remove(key);
            foreach (string key in origins.Keys.Where(k => !online.Contains(k)).ToArray())
                origins.Remove(key);
        }

        public void Clear() { origins.Clear(); flights.Clear(); }
    }
}
