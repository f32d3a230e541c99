/*
 * Reports the highest installed .NET Framework version and the Silverlight version by reading
 * registry keys under HKEY_LOCAL_MACHINE. A failure falls back to a fixed version instead of
 * throwing: 1.0 for the framework, 0.0 for Silverlight. The compact framework query does no lookup
 * and returns false with version 0.0.0.
 */
using System;
using Microsoft.Win32;

namespace Dalrarel.Tools {
     /// <summary>
     /// 获取用户系统所支持的框架版本
     /// </summary>
     internal sealed class EnvironmentVersions {
          #region GetFrameworkVersion

          /// <summary>
          /// .NET Framework
          /// </summary>
          const string FXROOTKEY="Software\\Microsoft\\NET Framework Setup\\NDP";
          /// <summary>
          /// Silverlight
          /// </summary>
          const string SLROOTKEY="Software\\Microsoft\\Silverlight";

          /// <summary>
          /// 获取最高支持版本
          /// </summary>
          /// <returns>最高的.net Framework版本号</returns>
          internal static Version GetFrameworkVersion()
          {
               Version version=new Version();
               int servicePack;
               // The success flag is dropped, so a missing framework key still returns 1.0.
               GetFrameworkVersion(out version, out servicePack);
               return version;
          }
          /// <summary>
          /// .NET框架版本的支持
          /// </summary>
          /// <param name="version">返回版本的最高支持</param>
          /// <param name="servicePack">返回SP</param>
          /// <returns>是否存在.NET Framework</returns>
          internal static bool GetFrameworkVersion(out Version version, out int servicePack){
               version=new Version(1,0);
               servicePack=0;
               try{
                    // If the key is absent, reg is null, the next call throws, and the outer catch
                    // returns false with the version left at 1.0.
                    using(RegistryKey reg=Registry.LocalMachine.OpenSubKey(FXROOTKEY, false)){
                         string[] versions=reg.GetSubKeyNames();
                         foreach(string n in versions){
                              try{
                                   // Subkey names such as v3.5 or v4 lose the leading V, and a
                                   // name without a dot gets .0, so v4 parses as 4.0. Names that
                                   // do not parse as a version throw into the inner catch and are
                                   // skipped.
                                   string vn=n.ToUpper().StartsWith("V")?n.Substring(1, n.Length-1):n;
                                   if(vn.IndexOf(".")<0)vn+=".0";
                                   Version version2=new Version(vn);
                                   // Using >= lets a later subkey with an equal version replace
                                   // the earlier one and its service pack.
                                   if(version2>=version){
                                        version=version2;
                                        servicePack=0;
                                        using(RegistryKey r2=reg.OpenSubKey(n)){
                                             // If the SP value is absent, the cast throws after
                                             // the version was already updated, so the inner catch
                                             // keeps that version with service pack 0.
                                             servicePack=(int)r2.GetValue("SP");
                                        }
                                   }
                              }catch{}
                         }
                         return true;
                    }
               }catch{
                    return false;
               }
          }
          /// <summary>
          /// .NET Framework for Compact版本支持
          /// 这是手机平台的,一般用不到
          /// </summary>
          /// <param name="version">版本号</param>
          /// <param name="servicePack">SP</param>
          /// <returns>是否存在.NET 框架</returns>
          internal static bool GetCompactFrameworkVersion(out Version version, out int servicePack){
               version=new Version(0, 0, 0);
               servicePack=0;
               return false;
          }

          /// <summary>
          /// 获取当前Silverlight版本
          /// </summary>
          internal static Version GetSilverlightVersion()
          {
               try
               {
                    using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(SLROOTKEY, false))
                    {
                         // A missing key or Version value throws into the catch, which returns
                         // 0.0.
                         return new Version((string)reg.GetValue("Version"));
                    }
               }
               catch {
                    return new Version(0, 0);
               }
          }
          #endregion
     }
}
