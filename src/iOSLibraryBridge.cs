/*
 * Static entry points grouped as WX kit, IAP and SOE task calls. Every method body is empty, so a
 * call such as FinishTransactions from the receipt callback returns at once without effect.
 */
using UnityEngine;

public class IOSLibraryBridge
{
    /////WX KIT
    public static void wxMiniapp()
    {
    }

    public static void wxDetect()
    {
    }

    public static void wxAuth()
    {
    }

    /////IAP

    public static void initIAP()
    {
    }

    public static void FinishTransactions(string transactionNos)
    {
    }

    public static void FetchReceipt()
    {
    }

    public static void BuyProduct(string productIdentifier)
    {
    }

    public static void BuyProductWithTransactionNo(string productIdentifier, string transactionNo)
    {
    }

    public static void RestoreProducts()
    {
    }

    /////SOE TASK

    public static void DoSoeRecord(string content)
    {
    }

    public static void StopSoeRecord()
    {
    }
}
