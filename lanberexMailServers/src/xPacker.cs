/*
 * Exposes an Exchange EmailMessage and its MIME parts to a caller through IExchangePart, loading a
 * message from a file or byte array and writing it back to a file or unmanaged memory. Each
 * instance wraps one IPart. The root instance made by CreateFromFile or CreateFromMemory also
 * holds the message, and GetNextMimePart hands out child instances that wrap only a part. Most
 * methods forward to the IPart inside a try block, log any exception and report failure through
 * their result flag. Body bytes are cached in bodyBuffer after the first GetBody or any SetBody,
 * and GetBodySize and GetBody read from that cache.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;

using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Win32;

using lanberex.MailServers;
using lanberex.Logging;

namespace lanberex.MailServers
{
    [Guid("8A1B8A05-7C42-49AA-A19C-49D2E5A83DCC")]
    public class xPacker : IExchangePart
    {
        private static Logger logger;
        private static Context logOpenFile;
        private static Context logFlush;

        private IPart thisPart;
        private EmailMessage message;
        private Boolean isEmailPart;
        private byte[] bodyBuffer;

        /// <summary>
        /// Runs once before first use: it sets up the shared logger and contexts, then creates an
        /// ExchangeAssemblyResolver so that class's static constructor runs and registers the
        /// assembly lookup.
        /// </summary>
        static xPacker()
        {
            logger = new Logger();
            logOpenFile = new Context(logger, "MailServers::OpenFile");
            logFlush = new Context(logger, "MailServers::Flush");

			//for the resolver class to be loaded!
			var resolver = new ExchangeAssemblyResolver();
            resolver.DoNothing();
        }

        /// <summary>
        /// Used for child parts returned by GetNextMimePart; such instances have no message, and
        /// isEmailPart stays false.
        /// </summary>
        internal xPacker(ref IPart part)
        {
            thisPart = part;
        }

        /// <summary>
        /// Leaves the part null until CreateFromFile or CreateFromMemory succeeds; calls made
        /// before that fail inside their try blocks, and Flush returns early.
        /// </summary>
        public xPacker()
        {
            thisPart = null;
        }

        public void GetFirstAttr(ref Boolean bResult)
        {
            try
            {
                thisPart.GetFirstAttr(ref bResult);
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetNextAttr", "Exception: {0}", e);
                bResult = false;
            }
        }

        public void GetNextAttr(ref Boolean bResult,
            ref String sName,
            ref String sValue,
			bool decodeQP)
        {
            try
            {
                thisPart.GetNextAttr(ref bResult, ref sName, ref sValue);
				// With decodeQP the value from the part goes through HeaderUtils.DecodeQP, which
				// returns it unchanged if it cannot be parsed as a header.
				if (decodeQP)
				{
					sValue = HeaderUtils.DecodeQP(sValue);
				}
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetNextAttr", "Exception: {0}", e);
                bResult = false;
            }
        }

        public void GetRealFileName(ref String sName)
        {
            try
            {
                thisPart.GetRealFileName(ref sName);
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetRealFileName", "Exception: {0}", e.ToString());
            }
        }

        public void GetMaxLenAttributes(ref Boolean bResult,
            ref int lNameLen,
            ref int lValueLen)
        {
            try
            {
                thisPart.GetMaxLenAttributes(ref bResult, ref lNameLen, ref lValueLen);
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetMaxLenAttributes", "Exception: {0}", e.ToString());
                bResult = false;
            }
        }

        public void GetFirstMimePart(ref Boolean bResult)
        {
            try
            {
                thisPart.GetFirstMimePart(ref bResult);
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetFirstMimePart", "Exception: {0}", e.ToString());
                bResult = false;
            }
        }

        public void GetNextMimePart(ref Object pNextMimePart)
        {
            try
            {
                IPart nextPart = null;
                pNextMimePart = null;
                thisPart.GetNextMimePart(ref nextPart);

                // When the part has no further child, pNextMimePart stays null to signal the end.
                if (nextPart == null)
                {
                    return;
                }

                // The child is wrapped in a new xPacker that has its own body cache.
                pNextMimePart = new xPacker(ref nextPart);
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetNextMimePart", "Exception: {0}", e);
            }
        }

        public void SetAttr(string sName,
            string sValue,
            bool bReplace,
            ref Boolean bResult,
			bool encodeQP,
            bool asFirst)
        {
            try
            {
				if (encodeQP)
				{
					// With encodeQP the value is rendered through a TextHeader in multi-line form
					// before it is set on the part.
					sValue = HeaderUtils.EncodeQP(sValue);
				}
                thisPart.SetAttr(sName, sValue, bReplace, ref bResult, asFirst);
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::SetAttr", "Exception: {0}", e.ToString());
                bResult = false;
            }
        }
        
        public void SetAttrToRootPart(string sName,
            string sValue,
            ref Boolean bResult,
            bool asFirst)
        {
            string ctx = "xPacker::SetAttrToRootPart";
            bResult = false;

            // Only the root instance holds a message; child instances log an error and return
            // false.
            if (!isEmailPart)
            {
                logger.Error(ctx, "Not setting attribute to email object");
                return;
            }

            try
            {
                // Unlike SetAttr, this always adds the header and never replaces an existing one
                // with the same name.
                var newHeader = HeaderUtils.Create(sName, sValue);

                if (asFirst)
                {
                    message.RootPart.Headers.InsertBefore(newHeader, message.RootPart.Headers.FirstChild);
                }
                else
                {
                    message.RootPart.Headers.AppendChild(newHeader);
                }

                bResult = true;
            }
            catch (Exception e)
            {
                logger.Critical(ctx, "Exception: {0}", e.ToString());
            }
        }

        public void Delete()
        {
            try
            {
                thisPart.Delete();
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::Delete", "Exception: {0}", e.ToString());
            }
        }

        public void GetBodySize(ref long size, ref bool result)
        {
            // A body cached by GetBody or SetBody answers the call without touching the part's
            // stream.
            if (bodyBuffer != null)
            {
                size = bodyBuffer.Length;
                result = true;
                return;
            }

            size = 0;
            result = false;

            try
            {
                Stream str = thisPart.GetReadStream();
                if (str == null)
                {
                    return;
                }

                // A seekable stream reports its length directly; otherwise the bytes are counted
                // by reading them in 32 KB chunks.
                if (str.CanSeek)
                {
                    size = str.Length;
                    str.Close();
                    result = true;
                    return;
                }

                //most likely this is due to signature verification that clones the part
                //so the stream is read only, so let's read it all
                int read = 0, lsize = 0;
                byte[] tmpBuffer = new byte[32768];

                while ((read = str.Read(tmpBuffer, 0, tmpBuffer.Length)) > 0)
                {
                    lsize += read;
                }

                size = lsize;
                str.Close();
                result = true;
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetBodySize", "Exception: {0}", e.ToString());
            }
        }

        public void CreateFromFile(string sFileName, ref Boolean bResult)
        {
            bResult = false;

            try
            {
                using (var inputStream = new FileStream(sFileName, FileMode.Open, FileAccess.Read))
                {
                    EmailMessage tmp_message = EmailMessage.Create(inputStream);

                    inputStream.Close();

                    // The root IPart is built from the message with a null second argument, and
                    // isEmailPart marks this instance as the owner of the message for
                    // SetAttrToRootPart and the Destroy methods.
                    this.thisPart = PartFactory.Create(tmp_message, null);
                    this.message = tmp_message;
                    bResult = true;
                    isEmailPart = true;
                }
            }
            catch (Exception e)
            {
                logOpenFile.Fatal(e.ToString());
            }
        }

        public void CreateFromMemory(byte[] buffer, ref Boolean bResult)
        {
            bResult = false;

            try
            {
                MemoryStream tempin = new MemoryStream(buffer);
                EmailMessage tmp_message = EmailMessage.Create(tempin);

                tempin.Close();

                // Follows the same sequence as CreateFromFile, with the bytes read through a
                // MemoryStream.
                this.thisPart = PartFactory.Create(tmp_message, null);      
                this.message = tmp_message;
                bResult = true;
                isEmailPart = true;
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::CreateFromMemory", "Exception: {0}", e.ToString());
            }
        }

        public void DestroyToFile(string sFileName)
        {
            try
            {
                if (isEmailPart)
                {
                    // The part is flushed before the whole message's MIME document is written with
                    // UTF-8 encoding options; nothing is written for a child instance.
                    this.thisPart.Flush();
                    using (FileStream file = new FileStream(sFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        EncodingOptions enco = new EncodingOptions("utf-8", null, EncodingFlags.None);
                        this.message.MimeDocument.WriteTo(file, enco, null);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::DestroyToFile", "Exception: {0}", e.ToString());
            }
        }

        public void DestroyToMemory(out IntPtr buffer, 
            out int buffer_size)
        {
            buffer = IntPtr.Zero;
            buffer_size = 0;
            try
            {
                if (isEmailPart)
                {
                    this.thisPart.Flush();
                    using (MemoryStream str = new MemoryStream())
                    {
                        EncodingOptions enco = new EncodingOptions("utf-8", null, EncodingFlags.None);
                        this.message.MimeDocument.WriteTo(str, enco, null);

                        // GetBuffer can be longer than the data, so only str.Length bytes are
                        // copied into a fresh unmanaged block.
                        byte[] buf = str.GetBuffer();
                        buffer_size = (int)str.Length;
                        // The caller owns this AllocHGlobal block and releases it with
                        // Marshal.FreeHGlobal; for a child instance, buffer stays IntPtr.Zero and
                        // the size stays 0.
                        buffer = Marshal.AllocHGlobal(buffer_size);
                        Marshal.Copy(buf, 0, buffer, buffer_size);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::DestroyToMemory", "Exception: {0}", e.ToString());
            }
        }

        public void GetContent(ref byte[] buffer)
        {
            try
            {
                MemoryStream tempBuffer = new MemoryStream();

                //this must handle the signed attachment too
                Stream readStream = thisPart.GetReadStream();
                if (readStream != null)
                {
                    StreamHelper.CopyTo(readStream, tempBuffer);                   
                    readStream.Close();
                }

                // A part with no read stream yields an empty array rather than null.
                buffer = tempBuffer.ToArray();
                tempBuffer.Close();
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetContent", "Exception: {0}", e.ToString());
            }
        }

        public void GetBody(IntPtr data,
            int size,
            int offset,
            out int bytesWritten)
        {
            bytesWritten = 0;
            try
            {
                // The first call fills bodyBuffer from the part; later calls page through that
                // same copy.
                if (bodyBuffer == null)
                {
                    GetContent(ref bodyBuffer);
                }

                if (offset >= bodyBuffer.Length)
                {
                    //already read out all of it
                    return;
                }

                // Example: for a 100-byte body and size 64, offset 0 copies 64 bytes, offset 64
                // copies 36, and offset 100 copies none.
                bytesWritten = Math.Min(bodyBuffer.Length - offset, size);
                Marshal.Copy(bodyBuffer, offset, data, bytesWritten);
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::GetBody", "Exception: {0}", e.ToString());
            }
        }

        public void SetBody(IntPtr data,
            int size)
        {
            try
            {
                // The unmanaged bytes are copied into a managed array first, because the part's
                // write stream takes a byte array.
                byte[] buf = new byte[size];
                Marshal.Copy(data, buf, 0, size);

                using (Stream str = thisPart.GetWriteStream())
                {
                    if (str != null)
                    {
                        str.Write(buf, 0, size);
                    }
                }

                // The new bytes replace the cache so later GetBody and GetBodySize calls see them,
                // even when the part offers no write stream.
                bodyBuffer = buf;
                thisPart.Flush();
            }
            catch (Exception e)
            {
                logger.Critical("xPacker::SetBody", "Exception: {0}", e.ToString());
            }
        }

        public void Flush()
        {
            // Instances made by the parameterless constructor have no part until a Create method
            // succeeds.
            if (thisPart == null)
            {
                return;
            }

            try
            {
                thisPart.Flush();
            }
            catch (Exception e)
            {
                logFlush.Fatal("Exception: {0}", e.ToString());
            }
        }
    }
}
