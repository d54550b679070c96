/*
 * Before MSI removes older products, drops from the OLDPRODUCTS property any product code that
 * belongs to a currently running app process, so the running version is kept. The running
 * process's folder is located through its main module, and its product code is read from
 * CurrentVersionProductCode.txt. Each step catches and logs its own failures, and the custom
 * action always returns Success.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AdvancedInstallerCustomActions
{
    public class LorvinoReplaceMsiProperty
    {

        [CustomAction]
        public static ActionResult ReplaceOldProductsForLorvinoNext(Session session)
        {
            // The array holds process names without the .exe extension, as
            // Process.GetProcessesByName expects.
            return ReplaceOldProducts(session, new string[] { "Lorvino.Next" });
        }

        /// <summary>
        /// Every path, including the silent catch, returns Success, so this action never fails the
        /// install.
        /// </summary>
        private static ActionResult ReplaceOldProducts(Session session,  string[] possibleLorvinoProcessNames)
        {
            try
            {
                var oldProducts = session["OLDPRODUCTS"];

                if (string.IsNullOrEmpty(oldProducts))
                {
                    // Sets NOOLDPRODUCTSFOUND when OLDPRODUCTS is empty, and only then.
                    session["NOOLDPRODUCTSFOUND"] = "True";
                    session.Log("There is no old products to remove with the MSI installer.");
                    return ActionResult.Success;
                }

                var productIdsForRunningProcesses = GetRunningLorvinoProcessProductIds(session, possibleLorvinoProcessNames);
                if (productIdsForRunningProcesses.Any())
                {
                    var modifiedOldProducts = GetModifiedOldProducts(session, productIdsForRunningProcesses, oldProducts);
                    session.Log($"Replacing {oldProducts} with {modifiedOldProducts}");
                    // If GetModifiedOldProducts fails, the empty string it returns is written
                    // here, clearing OLDPRODUCTS.
                    session["OLDPRODUCTS"] = modifiedOldProducts;

                }
                else
                {
                    session.Log("There is no running Lorvino processes. We're good to remove old products");
                }
            }
            catch
            {
                //Fail silently!
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Returns the non-blank file contents found, one entry per running process, so duplicates
        /// are possible; it returns an empty sequence if enumeration fails.
        /// </summary>
        private static IEnumerable<string> GetRunningLorvinoProcessProductIds(Session session,  string[] possibleLorvinoProcessNames)
        {
            try
            {
                session.Log($"LorvinoReplaceMsiProperty is running in a {(Environment.Is64BitProcess ? "64 bit" : "32 bit")} process");
                session.Log($"LorvinoReplaceMsiProperty is running on a {(Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit")} operating system");

                // SelectMany is lazy, so the processes are actually looked up during the foreach
                // below, still inside the outer try.
                var lorvinoProcesses = possibleLorvinoProcessNames.SelectMany(lorvinoAppName => Process.GetProcessesByName(lorvinoAppName));
                var productIds = new List<string>();

                foreach (Process lorvinoProcess in lorvinoProcesses)
                {
                    // The per-process try means a process whose MainModule or product-code file
                    // cannot be read is logged and skipped while the rest are still checked.
                    try
                    {
                        var lorvinoAppFolderPath = Directory.GetParent(lorvinoProcess.MainModule.FileName).FullName;
                        var productIdForCurrentlyRunningProcess = File.ReadAllText(Path.Combine(lorvinoAppFolderPath, "CurrentVersionProductCode.txt"));

                        if (!string.IsNullOrWhiteSpace(productIdForCurrentlyRunningProcess))
                        {
                            productIds.Add(productIdForCurrentlyRunningProcess);
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Cannot get the product id of a running Lorvino process. {ex.GetType()} - {ex.Message}");
                    }
                }

                return productIds;
            }
            catch(Exception ex)
            {
                session.Log($"Cannot get the running Lorvino process due to an exception. {ex.GetType()} - {ex.Message}");
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Splits on ';', removes every case-insensitive match of each running code, and rejoins.
        /// For example, "{A};{B};{C}" with running "{b}" gives "{A};{C}", and removing every entry
        /// gives "".
        /// </summary>
        private static string GetModifiedOldProducts(Session session, IEnumerable<string> productIdsForRunningProcesses, string oldProducts)
        {
            try
            {
                List<string> oldProductIdsList = oldProducts.Split(';').ToList();

                foreach (string runningAppProductId in productIdsForRunningProcesses)
                {
                    session.Log($"Lorvino app with product id {runningAppProductId} is running currently. Removing it from old products");
                    oldProductIdsList.RemoveAll((oldProductId) => string.Equals(oldProductId, runningAppProductId, StringComparison.OrdinalIgnoreCase));
                }

                return string.Join(";", oldProductIdsList);
            }
            catch (Exception ex)
            {
                session.Log($"Cannot get the modified old products {ex.GetType()} - {ex.Message}");

            }
            return string.Empty;
        }
    }
}
