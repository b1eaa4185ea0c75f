// Stand-in for the NiceIO library (no registry serves it): the path members AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
	public class NPath
	{
		readonly string _path;

		/// <summary>
		/// The path string is kept exactly as given in this stub. NiceIO splits a path into its
		/// elements and resolves "." and "..".
		/// </summary>
		public NPath(string path)
		{
			_path = path;
		}

		public static NPath SystemTemp => new NPath(Path.GetTempPath());

		public NPath Parent => new NPath(Path.GetDirectoryName(_path.TrimEnd('/', '\\')));
		public string FileName => Path.GetFileName(_path);
		public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);

		public NPath MakeAbsolute() => new NPath(Path.GetFullPath(_path));
		public NPath Combine(string path) => new NPath(Path.Combine(_path, path));

		public IEnumerable<NPath> Files(string pattern) =>
			Directory.Exists(_path) ? Directory.GetFiles(_path, pattern).Select(f => new NPath(f)) : Enumerable.Empty<NPath>();

		public bool DirectoryExists() => Directory.Exists(_path);
		public bool FileExists() => File.Exists(_path);

		public void DeleteIfExists()
		{
			if (File.Exists(_path))
				File.Delete(_path);
			else if (Directory.Exists(_path))
				Directory.Delete(_path, true);
		}

		public void WriteAllText(string text) => File.WriteAllText(EnsureParentDirectoryExists()._path, text);

		public NPath EnsureDirectoryExists()
		{
			Directory.CreateDirectory(_path);
			return this;
		}

		public NPath EnsureParentDirectoryExists()
		{
			Parent.EnsureDirectoryExists();
			return this;
		}

		public NPath DeleteContents()
		{
			if (!Directory.Exists(_path))
				return this;
			foreach (var file in Directory.GetFiles(_path))
				File.Delete(file);
			foreach (var dir in Directory.GetDirectories(_path))
				Directory.Delete(dir, true);
			return this;
		}

		public override string ToString() => _path;

		public static implicit operator string(NPath path) => path?._path;
	}

	public static class NPathExtensions
	{
		public static NPath ToNPath(this string path) => new NPath(path);
	}
}
