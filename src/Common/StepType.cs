/*
 * Defines the units a shift length is counted in, each with a display name and a duration. Steps
 * builds the shared lookup table on first use and returns the same dictionary afterwards. The None
 * entry has zero duration, and Shift skips it wherever the duration is used as a divisor.
 */
using System;
using System.Collections.Generic;

namespace Common
{
  public class StepType {
    public enum Type {
      None = 0,
      Hour = 2,
      Minute30 = 3,
      Minute15 = 4
    }

    public string Name { get { return name_; } }
    public Type TypeId { get { return type_; } }
    private Type type_ = Type.None;
    private string name_ = "";
    private TimeSpan time_ = new TimeSpan();
    public StepType(string s, Type t, TimeSpan time) { type_ = t; name_ = s; time_ = time; }

    public TimeSpan Time {
      get { return time_; }
    }

    /// <summary>
    /// Every Type member has an entry, so indexing with any enum value succeeds.
    /// </summary>
    public static Dictionary<Type, StepType> Steps {
      get {
        if (types_ == null) {
          types_ = new Dictionary<Type,StepType>();
          types_.Add(StepType.Type.Minute15, new StepType("15 Minute", StepType.Type.Minute15, new TimeSpan(0, 15, 0)));
          types_.Add(StepType.Type.Minute30, new StepType("30 Minute", StepType.Type.Minute30, new TimeSpan(0, 30, 0)));
          types_.Add(StepType.Type.Hour, new StepType("Hour", StepType.Type.Hour, new TimeSpan(1, 0, 0)));
          types_.Add(StepType.Type.None, new StepType("Unknown", StepType.Type.None, new TimeSpan(0, 0, 0)));
        }
        return types_;
      }
    }
    private static Dictionary<Type, StepType> types_ = null;
  }

}
