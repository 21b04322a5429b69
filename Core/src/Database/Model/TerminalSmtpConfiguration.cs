/*
 * SMTP settings stored as an EF Core owned type of another entity, with value equality over all
 * six properties, so two instances holding the same settings compare equal.
 */
using System;
using System.Security.Cryptography;
using Core.Crypto;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Core.Database.Model;

[Owned]
public sealed class TerminalSmtpConfiguration
{
   public string Address { get; set; }
   public int Port { get; set; }
   public string Security { get; set; }
   public int Timeout { get; set; }
   public int MaxEmailSize { get; set; }
   public string SenderAddress { get; set; }

   private bool Equals(TerminalSmtpConfiguration other)
   {
      return Address == other.Address && Port == other.Port && Security == other.Security && Timeout == other.Timeout && MaxEmailSize == other.MaxEmailSize && SenderAddress == other.SenderAddress;
   }

   public override bool Equals(object obj)
   {
      if (obj is null) return false;
      if (ReferenceEquals(this, obj)) return true;
      // An exact type match is required, which keeps the comparison symmetric.
      if (obj.GetType() != GetType()) return false;
      return Equals((TerminalSmtpConfiguration) obj);
   }

   public override int GetHashCode()
   {
      // The hash uses the same six fields as Equals, so equal instances produce equal hashes.
      return HashCode.Combine(Address, Port, Security, Timeout, MaxEmailSize, SenderAddress);
   }
}
