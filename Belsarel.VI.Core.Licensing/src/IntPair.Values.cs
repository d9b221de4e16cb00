partial struct IntPair {
	/// <summary>
	/// Distinct from First and Second; ReadDynamicTrees fills Second, not this field.
	/// </summary>
	public int FirstValue;

	public int SecondValue;
}
