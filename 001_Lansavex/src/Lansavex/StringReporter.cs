using System;
using System.Text;

namespace Lansavex
{
	/// <summary>
	/// String message reporter. Stores reports in 
	/// truncating string builder of predefined size
	/// </summary>
	public class StringReporter : Reporter
	{
		public const int DEFAULT_MAX_REPORT_SIZE = 1024 * 32;

		public StringReporter()
			: this(DEFAULT_MAX_REPORT_SIZE) { }

		public StringReporter(int maxReportSize)
		{
			// Must be at least 2 so the reserve (half the size) is at least 1.
			if (maxReportSize <= 1)
				throw new System.ArgumentOutOfRangeException("maxReportSize");

			IsTruncated = false;
			// With the default 32768 the reserve is 16384 and the maximum capacity is 49152.
			bufferReserveSize = maxReportSize / 2;
			bufferMaxCapacity = maxReportSize + bufferReserveSize;
			this.sb = new StringBuilder(bufferMaxCapacity);
		}

		/// <summary>
		/// Report message
		/// </summary>
		/// <param name="message"></param>
		protected override void Report(string message)
		{
			// Two extra chars allow for the line terminator added by AppendLine.
			int minimumBufferCapacity = message.Length + 2;

			if (minimumBufferCapacity + sb.Length < bufferMaxCapacity)
			{
				// Message fits into the remaining buffer capacity
				sb.AppendLine(message);
			}
			else if (minimumBufferCapacity <= bufferMaxCapacity)
			{
				// Message is too long to fit in current buffer, but shorter than whole buffer
				// Remove oldest messages to gain free space in the beginning
				int bufferTremorCapacity = (minimumBufferCapacity <= bufferReserveSize
						? bufferReserveSize : minimumBufferCapacity);
				// Frees at least the reserve from the front, e.g. 16384 chars with the default
				// size, even for a short message. The cut can fall in the middle of a line.
				sb.Remove(0, Math.Min(bufferTremorCapacity, sb.Length));
				sb.AppendLine(message);
				IsTruncated = true;
			}
			else
			{
				// Message is too long and cannot be appended to the buffer
				sb.Remove(0, sb.Length);
				// Keeps only the last bufferMaxCapacity chars of the message.
				sb.AppendLine(message.Substring(message.Length - bufferMaxCapacity));
				IsTruncated = true;
			}
		}

		/// <summary>
		/// Extract report messages of report
		/// </summary>
		/// <returns>String with all log content</returns>
		public string GetReport()
		{
			if (IsTruncated)
			{
				// The banner is not counted toward the size limit.
				return "<!!!!!!REPORT IS TRUNCATED!!!!!!>\n\n" + sb.ToString();
			}
			else
			{
				return sb.ToString();
			}
		}

		/// <summary>
		/// Extract report messages of report and clear it
		/// </summary>
		/// <returns>String with all log content</returns>
		public string GetReportAndClear()
		{
			string report = GetReport();
			sb.Remove(0, sb.Length);
			// Clearing also resets the truncation flag, so the next report starts without the
			// banner.
			IsTruncated = false;
			return report;
		}

		/// <summary>
		/// Internal string builder
		/// </summary>
		private readonly StringBuilder sb;

		private readonly int bufferMaxCapacity;
		private readonly int bufferReserveSize;

		public bool IsTruncated { get; private set; }
	}
}
