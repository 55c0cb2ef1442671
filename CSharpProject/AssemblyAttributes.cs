using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
[assembly: CLSCompliant(true)]
[assembly: SecurityRules(SecurityRuleSet.Level2, SkipVerificationInFullTrust = true)]
[assembly: ComVisible(false)]
[assembly: AssemblyDelaySign(false)]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCompany("Dravidor OU")]
[assembly: AssemblyConfiguration("Test")]
[assembly: AssemblyProduct("Dravidor.ProjectSystem.CSharp")]
[assembly: AssemblyTitle("Dravidor.ProjectSystem.CSharp")]
