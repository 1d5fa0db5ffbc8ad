/*
 * Stand-in for SmartUP.exe, the separate helper program that TuneUP's 'smart' setting starts at
 * logon (Settings.CreateSmartTask runs it from TuneUP's own folder); its sources are not part of
 * this project. It does no work of its own: it stays running, with no window, until TuneUP sets
 * the named event "TuneUP-SmartUP-Exit-Signal" (Settings.ShutdownSmart), and then exits.
 */
using System.Threading;

using var exitSignal = new EventWaitHandle(false, EventResetMode.ManualReset, "TuneUP-SmartUP-Exit-Signal");
exitSignal.WaitOne();
