/*
 * Hands a file path to an already running AlriMex instance through named system objects: a named
 * semaphore shows whether such an instance exists, a named memory-mapped file carries the text,
 * and a second named semaphore guards access to it. After writing the path and a blank line, the
 * wait semaphore is released.
 */
namespace AlriMex.UI;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using ExcelDataReader;
using Microsoft.Win32;
using SpreadsheetGear;
using UglyToad.PdfPig;


//{SD3.0}
//******************************************************************************
// Helper for telling an existing AlriMex instance what to do
//******************************************************************************
static class IpcSender
{
    public static bool TryToTellAnotherAlriMexToOpen(string path)
    {
        // Paths longer than 2028 characters are not sent and report false.
        if (path.Length > 2028)
        {
            return false;
        }
        Semaphore wait = new(1, 1, "AlriMex3IPCWait", out bool createdNew);
        try
        {
            // If this call created the semaphore, no other instance holds it, so there is nobody
            // to tell and false is returned.
            if (createdNew)
            {
                return false;
            }
            using (MemoryMappedFile mmap = MemoryMappedFile.OpenExisting("AlriMex3IPCMemoryFile"))
            {
                using (Semaphore mmsw = new(1, 1, "AlriMex3IPCMemoryAccess"))
                {
                    mmsw.WaitOne();
                    try
                    {
                        using (MemoryMappedViewStream view = mmap.CreateViewStream())
                        {
                            StreamWriter writer = new(view);
                            writer.WriteLine(path);
                            writer.WriteLine();
                            writer.Flush();
                        }
                    }
                    finally
                    {
                        // Released in finally so the access semaphore is freed even when writing
                        // throws.
                        mmsw.Release();
                    }
                }
            }
            wait.Release();
            return true;
        }
        finally
        {
            wait.Dispose();
        }
    }
}
