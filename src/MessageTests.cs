/*
 * Checks that message, emoji, pet and shortcut settings survive a save and a reload through a
 * fresh StateStore on the same directory. It then drives a MessageSchedule with fixed UTC times to
 * test the wait, the display gate, expiry, rotation, disabling and manual preview, and finally
 * checks ShortcutService.Valid. The values are written into the given store's own settings and
 * saved there. Check throws on the first failure, so the PASS line reaches the report only when
 * every step holds.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace RalveTix
{
	internal static class MessageTests
	{
		private static void Check(bool value, string message) { if (!value) throw new Exception(message); }

		public static void Run(StateStore store, List<string> report)
		{
			Preferences settings = store.Data.Settings;
			settings.RunningTextEnabled = true;
			settings.CustomMessages = "Semangat hari ini 🌻\nMinum dulu 💧";
			settings.TextEveryMinutes = 2;
			settings.TextDurationSeconds = 8;
			settings.PetOverClock = false; settings.AccessModifiers = 6; settings.AccessKey = 77; settings.AccessHideSeconds = 7;
			store.Save();
			StateStore reopened = new StateStore(store.DirectoryPath);
			Check(reopened.Data.Settings.CustomMessages == settings.CustomMessages && !reopened.Data.Settings.PetOverClock && reopened.Data.Settings.AccessModifiers == 6 && reopened.Data.Settings.AccessKey == 77 && reopened.Data.Settings.AccessHideSeconds == 7, "Message/emoji/access settings did not persist");
			MessageSchedule schedule = new MessageSchedule();
			DateTime origin = new DateTime(2026, 11, 1, 12, 0, 0, DateTimeKind.Utc);
			// Configuring at 12:00 with a 2-minute gap makes 12:02 the earliest start, so the
			// 12:01 tick must stay empty.
			schedule.Configure(settings, origin);
			schedule.Tick(origin.AddMinutes(1), true);
			Check(schedule.Current == "", "Message appeared early");
			schedule.Tick(origin.AddMinutes(2), false);
			Check(schedule.Current == "", "Message ignored display priority");
			// The 12:02 tick was blocked by canDisplay being false, so this next allowed tick
			// starts the first message for 8 seconds.
			schedule.Tick(origin.AddMinutes(2).AddSeconds(1), true);
			Check(schedule.Current == "Semangat hari ini 🌻", "First message/emoji mismatch");
			DateTime expiry = schedule.Until;
			schedule.Tick(expiry, true);
			Check(schedule.Current == "", "Message did not return to normal");
			schedule.Tick(expiry.AddMinutes(2), true);
			Check(schedule.Current == "Minum dulu 💧", "Message rotation failed");
			settings.RunningTextEnabled = false;
			schedule.Configure(settings, expiry);
			schedule.Tick(expiry.AddDays(1), true);
			Check(schedule.Current == "", "Disabled message schedule appeared");
			// The settings are unchanged since the last Configure, so Preview keeps the loaded
			// messages and starts one even though the schedule is disabled.
			Check(schedule.Preview(settings, expiry) && schedule.Current.Length > 0, "Manual preview of disabled schedule failed");
			schedule.Tick(schedule.Until, true);
			Check(schedule.Current == "", "Preview did not end");
			Check(ShortcutService.Valid(3, 78) && !ShortcutService.Valid(0, 78) && !ShortcutService.Valid(3, 123), "Shortcut validation failed");
			report.Add("PASS: Unicode/emoji messages and custom access/pet settings persist; interval, priority, expiry, rotation, disable and manual preview behave correctly.");
		}
	}
}
