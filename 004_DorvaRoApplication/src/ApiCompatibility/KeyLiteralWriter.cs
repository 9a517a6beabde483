using System.Text;

using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;

namespace ApiCompatibility;

// Writes keys to a file one by one as SQL literals, separated by a comma and a line break.
internal sealed class KeyLiteralWriter : IDisposable
{
	/// <summary>
	/// A null path turns every WriteKey call into a no-op and leaves WrittenPath null.
	/// </summary>
	private string _path;
	// Opened on the first key only, so no file is created when nothing is written.
	private StreamWriter? _writer;
	private long _count;

	public KeyLiteralWriter(string path)
	{
		_path = path;
	}

	// The path that was written, or null when no key was written.
	public string? WrittenPath => _count > 0 ? _path : null;

	public void WriteKey(string key)
	{
		if (_path == null)
		{
			return;
		}

		_writer ??= new StreamWriter(_path, false, new UTF8Encoding(false));
		// Every key except the first is preceded by a comma and a line break, so the file has no
		// trailing comma.
		if (_count++ > 0)
		{
			_writer.WriteLine(',');
		}

		_writer.Write(SqlKeyLiteral.For(key));
	}

	public void Dispose()
	{
		// When no key was written, no writer exists and no file is created or touched.
		if (_writer == null)
		{
			return;
		}

		// Terminate the last key with a line break.
		_writer.WriteLine();
		_writer.Dispose();
		_writer = null;
	}
}
