/*
 * Makes a button repeat an action while the left button is held. A press calls step(1) at once.
 * After 360 ms a timer starts repeating every 60 ms with growing step amounts. Release or loss of
 * pointer capture stops it. The handlers also receive handled events, so they fire even when the
 * button handles the press itself.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;

namespace Briraria.Ui.Login;

internal static class LongPressRepeater
{
  public static void Attach(Button button, Action<int> step)
  {
    DispatcherTimer timer = new()
    {
      Interval = TimeSpan.FromMilliseconds(360),
    };
    bool pressed = false;
    int ticks = 0;
    void HandlePress(object? _, PointerPressedEventArgs eventArgs)
    {
      if (pressed
        || !eventArgs.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
      {
        return;
      }

      pressed = true;
      ticks = 0;
      // Capturing the pointer delivers the release even off the button, and losing capture also
      // stops repeating.
      eventArgs.Pointer.Capture(button);
      step(1);
      timer.Interval = TimeSpan.FromMilliseconds(360);
      timer.Start();
    }
    void Stop(object? _, RoutedEventArgs __)
    {
      pressed = false;
      ticks = 0;
      timer.Stop();
      timer.Interval = TimeSpan.FromMilliseconds(360);
    }

    button.AddHandler(
      InputElement.PointerPressedEvent,
      HandlePress,
      RoutingStrategies.Tunnel,
      handledEventsToo: true);
    button.AddHandler(
      InputElement.PointerReleasedEvent,
      Stop,
      RoutingStrategies.Tunnel,
      handledEventsToo: true);
    button.AddHandler(
      InputElement.PointerCaptureLostEvent,
      Stop,
      RoutingStrategies.Direct,
      handledEventsToo: true);
    timer.Tick += (_, _) =>
    {
      if (!pressed)
      {
        return;
      }

      ++ticks;
      if (ticks == 1)
      {
        timer.Interval = TimeSpan.FromMilliseconds(60);
      }

      // Ticks 1–7 step by 1, ticks 8–17 by 5, and later ticks by 10. For example, about one second
      // after the press, tick 11 steps by 5.
      int amount = ticks < 8 ? 1 : ticks < 18 ? 5 : 10;
      step(amount);
    };
  }
}
