/*
 * Internal marker for where data comes from: nothing, a file or a stream.
 */
namespace WelraNo {
	enum DataSource : int {
		None,
		File,
		Stream
	}
}
