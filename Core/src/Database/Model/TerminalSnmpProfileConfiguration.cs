/*
 * SNMP profile settings kept as an EF Core owned type, covering the version, read and write
 * communities, user name, auth and privacy protocols and passwords, and context. Two instances
 * compare by value over all nine properties.
 */
using System;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Core.Database.Model;

[Owned]
public sealed class TerminalSnmpProfileConfiguration
{
   public int Version { get; set; }
   public string CommunityRead { get; set; }
   public string CommunityWrite { get; set; }
   public string Username { get; set; }
   public string AuthProtocol { get; set; }
   public string AuthPassword { get; set; }
   public string PrivProtocol { get; set; }
   public string PrivPassword { get; set; }
   public string Context { get; set; }

   private bool Equals(TerminalSnmpProfileConfiguration other)
   {
      // String == is ordinal and case-sensitive, and two null strings count as equal.
      return Version == other.Version && CommunityRead == other.CommunityRead && CommunityWrite == other.CommunityWrite && Username == other.Username && AuthProtocol == other.AuthProtocol && AuthPassword == other.AuthPassword && PrivProtocol == other.PrivProtocol && PrivPassword == other.PrivPassword && Context == other.Context;
   }

   public override bool Equals(object obj)
   {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Objects of any other type never compare equal.
      if (obj.GetType() != this.GetType()) return false;
      return Equals((TerminalSnmpProfileConfiguration) obj);
   }

   public override int GetHashCode()
   {
      // HashCode.Add is used over the same nine fields as Equals, because HashCode.Combine accepts
      // at most eight values.
      var hashCode = new HashCode();
      hashCode.Add(Version);
      hashCode.Add(CommunityRead);
      hashCode.Add(CommunityWrite);
      hashCode.Add(Username);
      hashCode.Add(AuthProtocol);
      hashCode.Add(AuthPassword);
      hashCode.Add(PrivProtocol);
      hashCode.Add(PrivPassword);
      hashCode.Add(Context);
      return hashCode.ToHashCode();
   }
}
