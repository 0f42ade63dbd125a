/*
 * Reads a text file or stream line by line, trimming each line and skipping blank lines,
 * one-character lines and lines that start with !, ;, #, // or --.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace SimOs.Core;

public class FileReader : IDisposable, IEnumerable<string>
{
	public FileReader(string filePath)
	{
		if (!File.Exists(filePath))
		{
			throw new System.IO.FileNotFoundException($"Could not find '{filePath}'.");
		}

		FilePath = filePath;
		RelativePath = Path.GetDirectoryName(Path.GetFullPath(filePath));
		_streamReader = new StreamReader(filePath);
	}

	/// <summary>
	/// Only the path constructor sets FilePath and RelativePath, the latter to the file's
	/// directory. Here both stay null.
	/// </summary>
	public FileReader(Stream stream)
	{
		_streamReader = new StreamReader(stream);
	}

	private readonly StreamReader _streamReader;

	public string FilePath { get; }

	public string RelativePath { get; }

	public int CurrentLine { get; protected set; }

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	public IEnumerator<string> GetEnumerator()
	{
		string line;
		while ((line = _streamReader.ReadLine()) != null)
		{
			// CurrentLine counts every line read, skipped ones included, so it holds the 1-based
			// number of each yielded line. The reader never rewinds, so a second enumeration
			// resumes where the first stopped.
			CurrentLine++;
			line = line.Trim();
			if (!string.IsNullOrWhiteSpace(line) && line.Length >= 2 && line[0] != '!' && line[0] != ';' && line[0] != '#' && !line.StartsWith("//") && !line.StartsWith("--"))
			{
				yield return line;
			}
		}
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			_streamReader.Dispose();
		}
	}
}
