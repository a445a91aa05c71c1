/*
 * Prism pub/sub event whose subscribers each receive one published integer payload.
 */
using Prism.Events;

namespace ValraLor.Client.ViewModels;

public class OpenMessageWindowEvent : PubSubEvent<int>
{
}
