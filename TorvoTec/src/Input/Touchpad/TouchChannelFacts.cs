/*
 * Pairs a touchpad facts snapshot with a gamepad packet count.
 */
namespace TorvoTec.Input.Touchpad;

internal sealed record TouchChannelFacts(TouchpadFactsSnapshot Touchpad, long GamepadPackets);
