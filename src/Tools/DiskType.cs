/*
 * Enumerates drive categories such as removable, fixed, network, optical and RAM disks.
 */
namespace Dalrarel.Tools {
	enum DiskType {
		Unknow,
		Unformatted,
		MovableDisk,
		HardDisk,
		NetDrive,
		OpticalMedia,
		RAMDisk
	}
}
