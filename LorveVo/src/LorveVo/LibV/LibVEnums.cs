/*
 * Byte-backed enumerations for products, license kinds and licensing scopes; their values have
 * gaps, so a cast from a stored byte may produce an unnamed value.
 */
namespace Lorvevo.LibV {
	internal enum ProductId : byte {
		None = 0,
		LibVRw = 4,
		LibVRo = 5
	}

	internal enum LicenseType : byte {
		Unused = 0,
		Internal = 1,
		Normal = 2,
		Nfr = 3,
		Volume = 4,
		Trial = 5,
		Maintenance = 6,
		Beta = 7,
		Community = 10,
		Oem = 80,
		Temporary = 90
	}

	internal enum LicensingType : byte {
		None = 0,
		User = 1,
		NamedUser = 2,
		Machine = 11,
		NamedMachine = 12,
		Instance = 13,
		MultiUserMachine = 15,
		Concurrent = 22
	}
}
