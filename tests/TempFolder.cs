namespace TELTATRO.Agents.Drivers.CommandLine.Tests;

/// <summary>A new folder under the temp folder, deleted with what it holds.</summary>
public sealed class TempFolder : IDisposable
{
	public string Path { get; } = Directory.CreateTempSubdirectory("driver-tests-").FullName;

	public void Dispose()
	{
		try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
	}
}
