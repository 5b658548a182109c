namespace ObteVo.Data
{
	//
	// Represents a notification to insert/update/delete a row
	//
	public enum NotifyTableChangedAction
	{
		/// <summary>
		/// Kind of row change reported to table listeners. The numbers are fixed explicitly.
		/// </summary>
		Insert = 0,
		Update = 1,
		Delete = 2
	}
}
