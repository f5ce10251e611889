/*
 * Defines the value sets for a test step's operation, an ECM parameter's type and a comparison
 * kind, with EnumMember marking each value for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace CalleVia.DataModel
{
    public enum TestStepOperation
    {
      [EnumMember] Write,
      [EnumMember] Execute,
      [EnumMember] Compare,
      [EnumMember] Analyze,
      [EnumMember] Wait,
      [EnumMember] None
    }

    public enum ECMParameterType
    {
      [EnumMember] String,
      [EnumMember] Int,
      [EnumMember] Uint,
      [EnumMember] Double,
      [EnumMember] Float,
      [EnumMember] Snyc,
      [EnumMember] Async,
      [EnumMember] Byte,
      [EnumMember] Null
    }

  /// <summary>
  /// Unlike the two enums above, these values carry no EnumMember attribute.
  /// </summary>
  public enum CompareType
  {
    Equal,
    GreaterThan,
    LessThan,
    NotEqual,
    GreaterEqualThan,
    LessEqualThan,
    None,
  }
}
