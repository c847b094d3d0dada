/*
 * Device bus kinds, with Unknown as the zero, default value.
 */
namespace BribeRio.Recovery.Core.Devices;

public enum BusKind { Unknown, Usb, Sata, Nvme, Sd, Scsi, Ata, Virtual, Other }
