/*
 * Transport of a registered service; Tcp, value 0, is its only member.
 */
namespace Core.Service;

public enum ProtocolType
{
    Tcp
}
