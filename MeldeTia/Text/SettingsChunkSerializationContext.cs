/*
 * Record struct holding one BaseDirectory string, with value equality and positional construction.
 */
namespace MeldeTia.Text
{
	public record struct SettingsChunkSerializationContext(string BaseDirectory);
}
