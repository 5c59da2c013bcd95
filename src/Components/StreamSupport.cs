/*
 * Copies a whole stream into another in 1024-byte chunks, rewinding each side when it can seek so
 * the source is read from its start and the target is ready to read.
 */
using System;
using System.IO;

namespace JalreZa.Components
{
	public static class StreamSupport
	{
		public static void CopyStream(Stream source, Stream target)
		{
			if(source == null)
				throw new ArgumentNullException(nameof(source));

			if(target == null)
				throw new ArgumentNullException(nameof(target));

			if(source.CanSeek)
				source.Position = 0;

			var buffer = new byte[1024];
			int read;

			do
			{
				read = source.Read(buffer, 0, buffer.Length);
				target.Write(buffer, 0, read);
			}
			while(read > 0);

			if(target.CanSeek)
				target.Position = 0;
		}
	}
}
