/*
 * Converts between DateTime and whole seconds or whole days counted from the epoch built in each
 * method, using 86400 seconds per day.
 */
namespace VallaTix
{
	internal class Sek1980
	{
		public static uint ToSek(System.DateTime WinDateTime)
		{
			System.DateTime d1980 = new System.DateTime(1980, 1, 1, 0, 0, 0);

			// Adding 0.5 before the truncating cast rounds to the nearest second.
			return (uint)    ( (WinDateTime - d1980).TotalSeconds +0.5);
		}

		public static System.DateTime ToDateTime(uint Sek)
		{
			System.DateTime d1980 = new System.DateTime(1980, 1, 1, 0, 0, 0);

			return d1980.AddSeconds(Sek);
		}

		public static uint SysTimeSek()
		{
			return ToSek(System.DateTime.Now);
		}

		public static ushort DateOnly(System.DateTime WinDateTime)
		{
			// Integer division drops the time of day.
			return (ushort)(ToSek(WinDateTime) / 86400);
		}

		public static ushort DateOnly(uint Sek)
		{
			return (ushort)(Sek / 86400);
		}

		public static System.DateTime DateToDateTime(ushort ADate)
		{
			return ToDateTime(  (uint)ADate * 86400);
		}

	}
}
