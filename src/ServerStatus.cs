/*
 * Data contracts for the JSON status reply that ServerTarget.Probe deserializes; only
 * version.protocol and players online and max are mapped, and other JSON members are ignored.
 */
using System.Runtime.Serialization;

[DataContract]
sealed class ServerStatus {
    [DataMember(Name = "version")] public StatusVersion Version { get; set; }
    [DataMember(Name = "players")] public StatusPlayers Players { get; set; }
}

[DataContract]
sealed class StatusVersion {
    [DataMember(Name = "protocol")] public int Protocol { get; set; }
}

[DataContract]
sealed class StatusPlayers {
    [DataMember(Name = "online")] public int Online { get; set; }
    [DataMember(Name = "max")] public int Max { get; set; }
}
