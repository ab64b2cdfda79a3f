using System.Collections.Concurrent;

namespace RaldaNo.TDMessage.Core.Tests
{
	/// <summary>
	/// Owns the subscriber Take, which keeps what it receives and answers Result.
	/// </summary>
	public class Inbox
	{
		public bool Result { get; set; } = true;
		public int Count => m_Texts.Count;

		public bool Take(TestMessage message)
		{
			m_Texts.Add(message.Text);
			return Result;
		}

		public string Next() => m_Texts.TryTake(out var text, 5000) ? text : null;

		private readonly BlockingCollection<string> m_Texts = new BlockingCollection<string>();
	}
}
