/*
 * Provides serializable filter criteria for DialFetcher.FetchAsync. The base class holds only
 * CriteriaType, which OnGetState and OnSetState write and read under the key "CriteriaType". The
 * static factories build the concrete subclasses and set CriteriaType through object initializers.
 */
namespace JalreZa.Tools
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.Serialization;

  using JalreZa.Business;
  using JalreZa.Serialization;

  [Serializable]
  public class DialFilteringCriteria : MobileObject
  {
    /// <summary>
    /// The private setter can be used only inside this class, so CriteriaType is set only through
    /// the factories. An instance built with new directly keeps the default value.
    /// </summary>
    public CriteriaType CriteriaType { get; private set; }

    public DialFilteringCriteria() {}

    protected DialFilteringCriteria(SerializationInfo info, StreamingContext context)
      : base(info, context) {}

    protected override void OnGetState(SerializationInfo info)
    {
      base.OnGetState(info);
      info.AddValue("CriteriaType", CriteriaType);
    }

    protected override void OnSetState(SerializationInfo info)
    {
      base.OnSetState(info);
      this.CriteriaType = info.GetValue<CriteriaType>("CriteriaType");
    }

    #region Static Methods

    /// <summary>
    /// ToList copies the params array into the operand list. Calling And with no arguments gives an
    /// And with no operands.
    /// </summary>
    public static BinaryCriteria And(params DialFilteringCriteria[] expressions)
    {
      return new BinaryCriteria { 
        CriteriaType = CriteriaType.And, 
        Operands = expressions.ToList() };
    }

    /// <summary>
    /// This fixes the property name to "Name" and takes the Like type from Like.
    /// </summary>
    public static LikeCriteria NameLike(string value)
    {
      return Like("Name", value);
    }

    public static ContainsCriteria Contains(string propertyName, ICollection values)
    {
      return new ContainsCriteria(propertyName, values)
      {
        CriteriaType = CriteriaType.Contains
      };
    }

    private static LikeCriteria Like(string propertyName, string value)
    {
      return new LikeCriteria(propertyName, value)
      {
        CriteriaType = CriteriaType.Like
      };
    }

    #endregion //Static Methods
  }
}
