/*
 * Plain data shapes for a recorded session: one header describing where and with which game build
 * it was captured, and one record per captured packet.
 */
using System;

namespace PeakPacketReplay.Core
{
    public sealed class ReplayHeader
    {
        public long StartedUtcTicks { get; set; }
        public string RoomCode { get; set; } = "";
        public string FeatureCode { get; set; } = "";
        public string GameVersion { get; set; } = "";
        public string GameAssemblySha256 { get; set; } = "";
        public string PhotonAppVersion { get; set; } = "";
        public string[] RpcNames { get; set; } = Array.Empty<string>();
    }

    public sealed class ReplayRecord
    {
        /// <summary>
        /// ReplayRebuildIndex requires these to run 1, 2, 3 and so on in list order, with
        /// ElapsedTicks nondecreasing.
        /// </summary>
        public long Sequence { get; set; }
        public long ElapsedTicks { get; set; }
        public int ServerTimestamp { get; set; }
        public byte Kind { get; set; }
        public byte EventCode { get; set; }
        public int Sender { get; set; }
        public byte[] Payload { get; set; } = Array.Empty<byte>();
    }

}
