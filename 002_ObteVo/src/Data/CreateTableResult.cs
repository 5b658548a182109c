/*
 * Results of a table creation call: a new table, or an existing one migrated.
 */
namespace ObteVo.Data
{
	public enum CreateTableResult
	{
		Created,
		Migrated,
	}
}
