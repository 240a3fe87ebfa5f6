/*
 * Lists two entry formats, Zip and UUEncode, backed by int values 0 and 1.
 */
namespace WelraNo {
	public enum CompressionFormat : int {
		Zip,
		UUEncode
	}
}
