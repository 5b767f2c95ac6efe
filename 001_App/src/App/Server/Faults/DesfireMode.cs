namespace App.Server.Faults {
/// <summary>
/// Front and Rear choose the enroller's reader; Fob and Lock are the kind of device
/// the transport finds at that reader.
/// </summary>
internal enum DesfireMode {
	Front,
	Rear,
	Fob,
	Lock
}

}
