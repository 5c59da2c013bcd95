/*
 * Holds an ordered list of nested filtering criteria as its operands and adds that list to the
 * serialized state, so a whole tree of criteria is stored and rebuilt as one object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using JalreZa.Serialization;

namespace JalreZa.Tools
{
	[System.Serializable]
	public class BinaryCriteria : DialFilteringCriteria
	{
		/// <summary>
		/// Starts as an empty list, so it is not null after construction; deserialization replaces
		/// it with the stored list.
		/// </summary>
		public IList<DialFilteringCriteria> Operands { get; set; } = new List<DialFilteringCriteria>();

		public BinaryCriteria()
		{ }

#pragma warning disable 1591
		private BinaryCriteria(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		protected override void OnGetState(SerializationInfo info)
		{
			base.OnGetState(info);
			info.AddValue("Operands", Operands);
		}

		protected override void OnSetState(SerializationInfo info)
		{
			base.OnSetState(info);
			Operands = info.GetValue<IList<DialFilteringCriteria>>("Operands");
		}
	}
}
