/*
 * Hosts a capture service that reads the "Site" app setting to choose a capture session
 * (EtlSession for Lbm, CsvSession for anything else), starts it, and then passes custom control
 * codes for flush, rotate, apply-config and stop to that session. While a custom command runs, its
 * code is held in ServiceCommand. When it finishes, a named global event is set so a waiting
 * sender can go on, and ServiceCommand is reset to None. Logging moves between CDF and a private
 * log: CDF after a successful start, the private log while config is applied and once the trace
 * provider is disposed. The teardown paths null each shared field with Interlocked.Exchange so
 * that only one caller disposes it, and they trace and swallow errors so the remaining cleanup
 * still runs.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Evretor.CdfCapture.Service.CaptureSessions;
using Obrotro.Evretor.CdfCapture.Service.CaptureSessions.Tracing;
using Obrotro.Evretor.CdfCapture.Service.Interfaces;
using Obrotro.Evretor.CdfCapture.Service.Utils;
using Obrotro.Evretor.Utils.Windows;

namespace Obrotro.Evretor.CdfCapture.Service
{
	/// <summary>
	/// Implements ICdfCaptureService so that a host can drive start, custom commands and stop
	/// through the Execute* methods as well as through the service control manager.
	/// </summary>
	internal class CdfCaptureService : ServiceBase, ICdfCaptureService
	{
		private IContainer components;
		private SiteIds _siteId;
		private ICaptureSession _captureSession;
		private IDisposable _entryExitTracker;
		private readonly TraceModule _traceModule;

		#region Constructors and Execute*

		public const string CustomCommandMutexName = @"Global\CdfCaptureService:CustomCommandMutex";
		/// <summary>
		/// OnCustomCommand opens this event with OpenExisting, so it must already exist when a
		/// command arrives. If it does not, the failure is traced and ignored.
		/// </summary>
		public const string CustomCommandEventName = @"Global\CdfCaptureService:CustomCommandEvent";

		private void InitializeComponent()
		{
			components = new Container();
			ServiceName = "Service1";
		}

		public CdfCaptureService(TraceModule traceModule)
		{
			InitializeComponent();

			// Replaces the "Service1" placeholder that InitializeComponent sets. AutoLog makes
			// ServiceBase write start and stop entries to the event log.
			ServiceName = ComponentInstaller.ServiceName;
			AutoLog = true;

			_traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
		}

		/// <summary>
		/// These public wrappers call the protected overrides directly, so code outside the service
		/// control manager runs the same paths.
		/// </summary>
		public void ExecuteStart(string[] args)
		{
			OnStart(args);
		}

		public void ExecuteCustomCommand(int command)
		{
			OnCustomCommand(command);
		}

		public void ExecuteStop()
		{
			OnStop();
		}


		#endregion


		#region Properties


		public SiteIds SiteId => _siteId;

		public ICaptureSession CaptureSession => _captureSession;

		public ServiceCommands ServiceCommand { get; private set; }


		#endregion


		#region Start, Stop, Dispose

		/// <summary>
		/// Returns true only on Windows and only when the parent process is named "services",
		/// compared case-insensitively. A null parent gives false.
		/// </summary>
		private static bool IsWindowsService()
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return false;
			}

			Process parentProcess = Windows.Process.GetParentProcess();
			if (parentProcess == null)
			{
				return false;
			}

			return string.Equals("services", parentProcess.ProcessName, StringComparison.OrdinalIgnoreCase);
		}

		protected override void OnStart(string[] args)
		{
			DebuggerSupport.WaitForDebuggerAttached();

			// Stepping in a debugger could outrun the start timeout, so 10 minutes (600000 ms) are
			// requested. This happens only when the parent is the services process.
			if (Debugger.IsAttached && IsWindowsService())
			{
				RequestAdditionalTime((int)TimeSpan.FromMinutes(10).TotalMilliseconds);
			}

			using (var entryExit = _traceModule.TraceEntryExit("CdfCaptureService.OnStart"))
			{
				try
				{
					// A missing or unparsable "Site" becomes Unknown. The parse ignores case, so
					// "lbm" gives Lbm.
					if (!Enum.TryParse<SiteIds>(ConfigurationManager.AppSettings["Site"], true, out _siteId))
					{
						_siteId = SiteIds.Unknown;
					}

					// Only Lbm gets EtlSession. Every other value, Unknown included, gets
					// CsvSession.
					_captureSession = _siteId == SiteIds.Lbm ? new EtlSession(this, _traceModule) : new CsvSession(this, _traceModule);

					// The callback opens a long-lived entry/exit trace held in _entryExitTracker.
					// DisposeEntryExitTracker closes it from OnStop or Dispose.
					_captureSession.OnStart(
						() =>
						{
							_entryExitTracker = _traceModule.TraceEntryExit(
								"\"{0}\" (Process Id={1}) running as: \"{2}\" on machine: \"{3}\"",
								typeof(Program).Assembly.Location,
								Process.GetCurrentProcess().Id,
								WindowsIdentity.GetCurrent().Name,
								Environment.MachineName);
						});
				}
				catch (Exception ex)
				{
					_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(OnStart) + " - Error: {0}", ex);
					// Rethrowing makes the start itself fail instead of leaving a half-started
					// service running.
					throw;
				}
			}

			try
			{
				// The switch to CDF happens only after the session has started. A failure here
				// also fails the start.
				Log.UseCdf();
			}
			catch (Exception ex)
			{
				_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(OnStart) + " - Error: {0}", ex);
				throw;
			}
		}

		protected override void OnCustomCommand(int command)
		{
			// Any int is cast to the enum. A code that no case handles does nothing, but the
			// completion event is still set.
			using (var entryExit = _traceModule.TraceEntryExit("OnCustomCommand({0})", (ServiceCommands)command))
			{
				try
				{
					if ((ServiceCommands)command == ServiceCommands.ApplyConfig)
					{
						_traceModule.TraceInformation(nameof(CdfCaptureService) + "." + nameof(OnCustomCommand) + " - ApplyConfig is starting");
					}

					// The code stays visible through ServiceCommand while the handler runs. The
					// innermost finally resets it to None whatever the outcome.
					ServiceCommand = (ServiceCommands)command;

					switch (ServiceCommand)
					{
						case ServiceCommands.Flush:
							FlushCommand();
							break;

						case ServiceCommands.Rotate:
							RotateCommand();
							break;

						case ServiceCommands.ApplyConfig:
							ApplyConfigCommand();
							break;

						case ServiceCommands.Stop:
							StopCommand();
							break;
					}
				}
				catch (Exception ex)
				{
					try
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(OnCustomCommand) + " - Error: {0}", ex);
					}
					catch
					{
						// ignored
					}
				}
				finally
				{
					try
					{
						// The event is set even when the command threw, so a waiting sender is not
						// blocked.
						using (var evt = EventWaitHandle.OpenExisting(CustomCommandEventName, EventWaitHandleRights.Modify))
						{
							evt.Set();
						}
					}
					catch (Exception ex)
					{
						try
						{
							_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(OnCustomCommand) + " - Error: {0}", ex);
						}
						catch
						{
							// ignored
						}
					}
					finally
					{
						ServiceCommand = ServiceCommands.None;
					}
				}
			}
		}

		/// <summary>
		/// Each command handler returns silently when the session reports it cannot perform the
		/// action. Otherwise the call is timed and the private log is flushed.
		/// </summary>
		private void FlushCommand()
		{
			if (!CaptureSession.CanFlush)
			{
				return;
			}

			_traceModule.TraceInformation(nameof(CdfCaptureService) + "." + nameof(FlushCommand) + "...");

			using (_traceModule.TracePerformance(nameof(CdfCaptureService) + "." + nameof(FlushCommand) + " - Took: {Elapsed}"))
			{
				CaptureSession.Flush();
			}

			Log.FlushPrivateLog();
		}

		private void RotateCommand()
		{
			if (!CaptureSession.CanRotate)
			{
				return;
			}

			_traceModule.TraceInformation(nameof(CdfCaptureService) + "." + nameof(RotateCommand) + "...");

			using (_traceModule.TracePerformance(nameof(CdfCaptureService) + "." + nameof(RotateCommand) + " - Took: {Elapsed}"))
			{
				CaptureSession.Rotate();
			}

			Log.FlushPrivateLog();
		}

		private void ApplyConfigCommand()
		{
			if (!CaptureSession.CanApplyConfig)
			{
				return;
			}

			_traceModule.TraceInformation(nameof(CdfCaptureService) + "." + nameof(ApplyConfigCommand) + "...");

			using (_traceModule.TracePerformance(nameof(CdfCaptureService) + "." + nameof(ApplyConfigCommand) + " - Took: {Elapsed}"))
			{
				try
				{
					// Logging moves to the private log while the session reapplies its config,
					// then returns to CDF. A failure in either switch is traced and the apply
					// carries on. If ApplyConfig throws, UseCdf is skipped and the error reaches
					// OnCustomCommand.
					Log.UsePrivateLog();
				}
				catch (Exception ex)
				{
					_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(ApplyConfigCommand) + " - Error: {0}", ex);
				}

				CaptureSession.ApplyConfig(false);

				try
				{
					Log.UseCdf();
				}
				catch (Exception ex)
				{
					try
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(ApplyConfigCommand) + " - Error: {0}", ex);
					}
					catch
					{
						// ignored
					}
				}
			}
		}

		/// <summary>
		/// Stops the session, disposes the trace provider and then asks the service to stop,
		/// waiting up to 30 seconds. If that request throws, the process kills itself.
		/// </summary>
		public void StopCommand()
		{
			if (!CaptureSession.CanStop)
			{
				return;
			}

			_traceModule.TraceInformation(nameof(CdfCaptureService) + "." + nameof(StopCommand) + "...");

			using (_traceModule.TracePerformance(nameof(CdfCaptureService) + "." + nameof(StopCommand) + " - Took: {Elapsed}"))
			{
				CaptureSession.Stop();
			}

			Log.FlushPrivateLog();

			DisposeLogger();

			// Stop service...
			try
			{
				Windows.Services.StopService(ComponentInstaller.ServiceName, TimeSpan.FromSeconds(30));
			}
			catch (Exception ex)
			{
				try
				{
					// In debug mode the stop failure is not traced before the kill.
					if (!ServiceCommandLine.Instance.IsDebug)
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(StopCommand) + " - Failed to stop service. Will kill process. Error: {0}.", ex);
					}

					Log.FlushPrivateLog();

					Process.GetCurrentProcess().Kill();
				}
				catch
				{
					// ignored
				}
			}
		}

		protected override void OnStop()
		{
			// The logger is disposed first, so the traces below go to the private log. A session
			// failure is caught so that the tracker is still disposed.
			DisposeLogger();

			using (_traceModule.TraceEntryExit("CdfCaptureService.OnStop"))
			{
				try
				{
					CaptureSession.OnStop();
				}
				catch (Exception ex)
				{
					try
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(OnStop) + " - Error: {0}", ex);
					}
					catch
					{
						// ignored
					}
				}

				try
				{
					DisposeEntryExitTracker();
				}
				catch (Exception ex)
				{
					try
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(OnStop) + " - Error: {0}", ex);
					}
					catch
					{
						// ignored
					}
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Managed cleanup runs only on the disposing path, but base.Dispose is always called.
			if (disposing)
			{
				try
				{
					DisposeSession();
				}
				catch (Exception ex)
				{
					try
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(Dispose) + " - Error: {0}", ex);
					}
					catch
					{
						// ignored
					}
				}
			}

			base.Dispose(disposing);
		}

		private void DisposeLogger()
		{
			// Each step has its own catch, so UsePrivateLog still runs when disposing the provider
			// throws.
			try
			{
				(_traceModule.TraceProvider as IDisposable)?.Dispose();
			}
			catch
			{
				// Ignored
			}

			try
			{
				Log.UsePrivateLog();
			}
			catch
			{
				// Ignored
			}
		}

		private void DisposeSession()
		{
			// The null check only skips work. The Interlocked.Exchange decides the matter, so only
			// the caller that receives a non-null session disposes it.
			if (CaptureSession != null)
			{
				try
				{
					var session = Interlocked.Exchange(ref _captureSession, null);
					if (session == null)
					{
						return;
					}

					session.Dispose();
				}
				catch (Exception ex)
				{
					try
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(DisposeSession) + " - Error: {0}", ex);
					}
					catch
					{
						// ignored
					}
				}
			}

			// Components and the tracker are cleaned up in separate try blocks, so a failure in
			// one does not skip the others.
			try
			{
				if (components != null)
				{
					Interlocked.Exchange(ref components, null)?.Dispose();
				}
			}
			catch (Exception ex)
			{
				try
				{
					_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(Dispose) + " - Error: {0}", ex);
				}
				catch
				{
					// ignored
				}
			}

			try
			{
				DisposeEntryExitTracker();
			}
			catch (Exception ex)
			{
				try
				{
					_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(Dispose) + " - Error: {0}", ex);
				}
				catch
				{
					// ignored
				}
			}
		}

		private void DisposeEntryExitTracker()
		{
			if (_entryExitTracker != null)
			{
				try
				{
					// The exchange ensures that, if two callers race, only the one that receives
					// the tracker disposes it, and it writes the exit trace once.
					var tracker = Interlocked.Exchange(ref _entryExitTracker, null);
					tracker?.Dispose();
				}
				catch (Exception ex)
				{
					try
					{
						_traceModule.TraceError(nameof(CdfCaptureService) + "." + nameof(DisposeEntryExitTracker) + " - Error: {0}", ex);
					}
					catch
					{
						// ignored
					}
				}
			}
		}

		#endregion
	}

}
