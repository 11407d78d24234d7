/*
 * Marks a message part by the name and version it reports.
 */
namespace Garbedor.Shared.Messaging
{
  public interface IMessagePart
  {
    MessagePartType MessagePartType { get; }
  }
}
