/*
 * Plain data holders with no logic: one describes a timeline with its owner, key, schema, update
 * time, change id and delete permission; the other describes a role and its users.
 */
using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite {
  public class TimelineViewModel {
    public string Username {
      get;
      set;
    }
    public string TimelineKey {
      get;
      set;
    }
    public string SchemaName {
      get;
      set;
    }
    public string DisplayName {
      get;
      set;
    }
    public DateTime UpdatedUtcTime {
      get;
      set;
    }
    public int CurrentChangeId {
      get; 
      set;
    }
    public string Version {
      get;
      set;
    }
    public string DeviceSystemName {
      get; 
      set;
    }
    public bool CanDelete {
      get;
      set;
    }
  }
  public class RoleModel {
    public string RoleId {
      get;
      set;
    }
    public string Name {
      get;
      set;
    }
    /// <summary>
    /// Starts as null, not an empty array, until a value is assigned.
    /// </summary>
    public string[] Users {
      get;
      set;
    }
    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? IsDefault {
      get;
      set;
    }
  }
}
