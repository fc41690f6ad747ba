// Stand-in for Aras IOM's file transfer classes (Aras.IOME): only the members the project calls.
// Files go to and come from the server's vault (here the stand-in server of stubs/ArasServer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Aras.IOM;

namespace Aras.IOME
{
    public class DownloadResult
    {
        public Item Result { get; set; }
        public Exception Error { get; set; }
    }

    public class CheckinManager
    {
        private readonly Item _Item;

        internal CheckinManager(Item item)
        {
            _Item = item;
        }

        /// <summary>
        /// Uploads each attached file under its File id, applies the AML and answers its items
        /// plus a Message element that lists each uploaded File (its id, its filename first).
        /// </summary>
        public Item Checkin(int threads)
        {
            Innovator innovator = _Item.Innovator;
            XmlDocument aml = new XmlDocument();
            aml.LoadXml("<AML>" + _Item + "</AML>");
            List<XmlElement> files = new List<XmlElement>();
            foreach (XmlElement path in aml.SelectNodes("//Item[@type='File']/" + Item.CheckinPath))
            {
                files.Add((XmlElement)path.ParentNode);
            }
            Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) },
                file => innovator.Connection.Upload(file.GetAttribute("id"), file[Item.CheckinPath].InnerText));
            foreach (XmlElement file in files)
            {
                file.RemoveChild(file[Item.CheckinPath]);
            }
            Item result = innovator.applyAML(aml.OuterXml);
            if (result.isError())
            {
                return result;
            }
            XmlElement message = result.dom.CreateElement("Message");
            foreach (XmlElement file in files)
            {
                XmlElement entry = result.dom.CreateElement("event");
                entry.SetAttribute("type", "File");
                entry.SetAttribute("id", file.GetAttribute("id"));
                entry.AppendChild(result.dom.CreateElement("filename")).InnerText = file["filename"]?.InnerText ?? "";
                message.AppendChild(entry);
            }
            result.dom.SelectSingleNode("//Result").ParentNode.AppendChild(message);
            return result;
        }
    }

    public class CheckoutManager : IDisposable
    {
        private readonly Item _Item;
        private readonly Dictionary<string, Item> _LockErrors = new Dictionary<string, Item>();

        internal CheckoutManager(Item item)
        {
            _Item = item;
        }

        private IEnumerable<Item> Files()
        {
            for (int i = 0; i < _Item.getItemCount(); i++)
            {
                yield return _Item.getItemByIndex(i);
            }
        }

        /// <summary>Locks the files; a file that can't be locked is not downloaded.</summary>
        public void Lock()
        {
            foreach (Item file in Files())
            {
                Item locked = file.lockItem();
                if (locked.isError())
                {
                    _LockErrors[file.getID()] = locked;
                }
            }
        }

        /// <summary>
        /// Writes each File into the folder under its filename. The table maps each file id to
        /// its result: the File item with filename and checkedout_path, or an error.
        /// </summary>
        public Hashtable DownloadFiles(string folder, int threads)
        {
            Directory.CreateDirectory(folder);
            Hashtable results = Hashtable.Synchronized(new Hashtable());
            Parallel.ForEach(Files(), new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) }, file =>
            {
                DownloadResult result = new DownloadResult();
                try
                {
                    result.Result = _LockErrors.TryGetValue(file.getID(), out Item lockError) ? lockError : file.apply();
                    if (!result.Result.isError())
                    {
                        string path = Path.Combine(folder, result.Result.getProperty("filename"));
                        File.WriteAllBytes(path, file.Innovator.Connection.Download(file.getID()));
                        result.Result.setProperty("checkedout_path", path);
                    }
                }
                catch (Exception e)
                {
                    result.Error = e;
                }
                results[file.getID()] = result;
            });
            return results;
        }

        public void Dispose()
        {
        }
    }
}
