using RentaZa.Agent.Approval; using RentaZa.Agent.Interop; using RentaZa.Agent.Service;

using System;
using Microsoft.Win32;

namespace RentaZa.Panel;

/// <summary>Temsilci bilgisayarla açılışta kendiliğinden başlatılsın mı — HKCU/Run.
/// Yalnız bu temsilcinin kendi hesabı; makinedeki diğer kullanıcılarınkine dokunmaz.</summary>
public static class StartupManager
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string ValueName = "RentaZa";

	/// <summary>Açılış etkin mi? Yetkili açılış görevi varsa ya da HKCU/Run değeri doluysa etkindir.</summary>
	public static bool IsEnabled()
	{
		try
		{
			// Görev Zamanlayıcı kaydı, yetkili açılış yolunun anahtarıdır.
			if (RemoteElevation.HasAutoStartElevatedTask(Environment.ProcessPath)) return true;
			// A missing key or value reads as null, and an empty string also counts as disabled.
			using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
			var raw = key?.GetValue(ValueName) as string;
			return !string.IsNullOrEmpty(raw);
		}
		catch { return false; }
	}

	/// <summary>Değeri tırnaklı exe yoluna yaz (idempotent). Yetkili oturumda yol
	/// Görev Zamanlayıcı'ya kaydedilir ve yinelenen HKCU/Run kaydı temizlenir.</summary>
	public static void SetEnabled(bool enabled)
	{
		try
		{
			var exe = Environment.ProcessPath;
			// When the elevated task is made or already exists without the service, the Run value
			// is removed so only one start-up entry remains.
			if (enabled)
			{
				if (string.IsNullOrEmpty(exe)) return;
				// Yetkili oturumda (servis kurulu değilse) Görev Zamanlayıcı kaydı kalıcı kaynaktır.
				if (Elevation.IsElevated && !ServiceControl.IsInstalled()
					&& RemoteElevation.EnsureAutoStartElevatedTask(exe, null))
					RemoteElevation.TemizleCiftHkcuRunKaydi();
				else if (!ServiceControl.IsInstalled()
						 && RemoteElevation.HasAutoStartElevatedTask(exe))
					RemoteElevation.TemizleCiftHkcuRunKaydi();
				else
				{
					using var key = Registry.CurrentUser.OpenSubKey(RunKey, true)
									?? Registry.CurrentUser.CreateSubKey(RunKey);
					key?.SetValue(ValueName, "\"" + exe + "\""); // yol boşlukluysa tırnaklı yazılır
				}
			}
			else
			{
				// Disabling clears both the task and the Run value.
				RemoteElevation.RemoveAutoStartElevatedTask();
				RemoteElevation.TemizleCiftHkcuRunKaydi();
			}
		}
		catch { /* kayıt defteri yazılamıyorsa sessiz geç; seçimin UI'daki yansıması yeterli */ }
	}

}
