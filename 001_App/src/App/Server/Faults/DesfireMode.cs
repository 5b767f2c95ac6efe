namespace App.Server.Faults {
/// <summary>
/// A and B choose the enroller's reader (A front, B rear); Fob and Lock are the kind of device
/// the transport finds at that reader.
/// </summary>
internal enum DesfireMode {
	A,
	B,
	Fob,
	Lock
}

}
