/*
 * Names the MSI table a registry entry came from. Values follow declaration order, starting at 0.
 */
namespace BusinessLayer.MsiParser {
    public enum RegistrySourceType {
        RegistryTable,
        ClassTable,
        ProgIdTable,
        TypeLibTable,
		ExtensionTable,
		VerbTable,
		MIMETable
    }
}
