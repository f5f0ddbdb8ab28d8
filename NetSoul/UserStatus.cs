/*
 * Connection and Offline share value 0, so they compare equal.
 */
namespace NetSoul
{
	public enum UserStatus
	{
		Connection = 0,
		Active = 1,
		Away = 2,
		Locked = 3,
		Idle = 4,
		Server = 5,
		Offline = 0
	}
}
