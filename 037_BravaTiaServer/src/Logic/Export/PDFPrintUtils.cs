/*
 * Builds two A4 PDF reports, an audit report and a support report, in memory with iTextSharp, and
 * returns each as a MemoryStream. Each public entry point first stores the footer text in a static
 * field and attaches a page-event helper. It then opens the document and stacks borderless cells,
 * each wrapping a smaller table from a private helper, into one full-width single-column table.
 * Most helpers turn each comma-separated string into one row, so every entry's field count must
 * match its table's columns or later cells shift into the next row. The nested page-event class
 * builds a header once when the document opens, adds it at the start of each page and draws a
 * file-name and page-number footer at the end of each page.
 */
using Newtonsoft.Json.Linq;
using BravaTia.LicenseManager;
using BravaTia.Server.Properties;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using log4net;

namespace BravaTia.Server.Logic.Export
{
    public class PDFPrintUtils
    {
        /// <summary>
        /// Static field initializers run in textual order, so this registration of the fonts
        /// directory happens before the Tahoma lookups on the following lines try to resolve the
        /// family by name.
        /// </summary>
        static int dum = FontFactory.RegisterDirectory(@"C:\Windows\Fonts");
        /// <summary>
        /// Shared fonts used by every table: 10 pt for data cells, 12 pt for column headers, 14 pt
        /// bold for section titles and 24 pt bold for the report title.
        /// </summary>
        static Font tahomaSml = FontFactory.GetFont("Tahoma", 10, Font.NORMAL);
        static Font tahoma = FontFactory.GetFont("Tahoma", 12, Font.NORMAL);
        static Font tahomaBd = FontFactory.GetFont("Tahoma", 12, Font.BOLD);
        static Font tahomaBdGray = FontFactory.GetFont("Tahoma", 12, Font.BOLD, BaseColor.DarkGray);
        static Font tahomaBig = FontFactory.GetFont("Tahoma", 14, Font.BOLD);
        static Font tahomaVeryBig = FontFactory.GetFont("Tahoma", 24, Font.BOLD);

        /// <summary>
        /// Left, right, top and bottom margins in points, passed in that order to the Document
        /// constructor; on A4, which is 595 points wide, this leaves 515 points of body width.
        /// </summary>
        static float[] docMargin = new float[4] { 40, 40, 40, 40 };
        /// <summary>
        /// Footer text shared between the report methods and the header-footer class. Each report
        /// method sets it before opening the document, because OnOpenDocument reads it once to
        /// build the footer cell.
        /// </summary>
        static string _fileNameOnFooter;

        /// <summary>
        /// Audit report: vendors, ports, unique users and an optional Active Agent section come
        /// first, then the license section starts on a new page.
        /// </summary>
        public static MemoryStream PrintAuditReport(IList<string> vendors, List<AuditReportPort> ports, List<string> uniqueUsers, List<string> activeAgentUsers, List<string> jalderenLicense, string fielNameOnFooter)
        {
            _fileNameOnFooter = fielNameOnFooter;
            var doc = new Document(PageSize.A4, docMargin[0], docMargin[1], docMargin[2], docMargin[3]);
            var memStream = new MemoryStream();
            var writer = PdfWriter.GetInstance(doc, memStream);
            // The page event must be attached before doc.Open, because OnOpenDocument runs on open
            // and creates the header table and content-byte reference that the start-page and
            // end-page handlers use later.
            var pageEventHandler = new AuditHeaderFooter();
            writer.PageEvent = pageEventHandler;

            doc.Open();

            // Every section is one row of this single-column table; nested tables are wrapped in
            // borderless cells so the whole layout flows as one table.
            var mainTbl = new PdfPTable(1);
            mainTbl.WidthPercentage = 100;
            //Header Title
            var headTitle = new PdfPCell(new Phrase("BravaTia Audit Report", tahomaVeryBig));
            headTitle.Border = 0;
            headTitle.HorizontalAlignment = Element.ALIGN_CENTER;
            headTitle.PaddingBottom = 10.0f;
            mainTbl.AddCell(headTitle);

            // This title cell is reused for each later section heading with only its Phrase
            // replaced, so every heading keeps this 18 pt top and 6 pt bottom padding. Reusing one
            // cell works because PdfPTable.AddCell stores a copy of the cell it is given.
            var tblTitle = new PdfPCell(new Phrase(string.Format("Vendors List ({0})", vendors.Count), tahomaBig));
            tblTitle.Border = 0;
            tblTitle.PaddingTop = 18.0f;
            tblTitle.PaddingBottom = 6.0f;
            mainTbl.AddCell(tblTitle);

            //Add vendors
            var vendorsTblCell = new PdfPCell(BuildVendorsTbl(vendors));
            vendorsTblCell.Border = 0;
            // A right padding of 300 points narrows the nested vendors table: of the 515-point
            // body width, roughly 215 points remain for it, less the cell's left padding.
            vendorsTblCell.PaddingRight = 300.0f;
            mainTbl.AddCell(vendorsTblCell);

            //ports title
            tblTitle.Phrase = new Phrase("Ports List", tahomaBig);
            mainTbl.AddCell(tblTitle);

            //ports
            vendorsTblCell = new PdfPCell(BuildPortsTbl(ports));
            vendorsTblCell.Border = 0;
            mainTbl.AddCell(vendorsTblCell);

            //Unique users title
            tblTitle.Phrase = new Phrase("Unique Users", tahomaBig);
            mainTbl.AddCell(tblTitle);

            //Uniqe users table
            vendorsTblCell = new PdfPCell(BuildUniqueUsersTbl(uniqueUsers));
            vendorsTblCell.Border = 0;
            // With 200 points of right padding, the users table gets roughly 315 of the 515 body
            // points.
            vendorsTblCell.PaddingRight = 200.0f;
            mainTbl.AddCell(vendorsTblCell);

            // There are three cases. A null list prints a "no license" heading in place of the
            // section. A list for which IsNullOrEmpty returns false gets its heading and table.
            // Any other list adds nothing.
            if (activeAgentUsers == null)
            {
                tblTitle.Phrase = new Phrase("No license for Active Agent", tahomaBig);
                mainTbl.AddCell(tblTitle);
            }
            else
            if(activeAgentUsers.IsNullOrEmpty() == false)
            {
                //Active Agent Users title
                tblTitle.Phrase = new Phrase("Active Agent Users", tahomaBig);
                mainTbl.AddCell(tblTitle);

                //Active Agent Users table
                vendorsTblCell = new PdfPCell(BuildActiveAgentUsersTbl(activeAgentUsers));
                vendorsTblCell.Border = 0;
                vendorsTblCell.PaddingRight = 200.0f;
                mainTbl.AddCell(vendorsTblCell);
            }

            doc.Add(mainTbl);
            // Ends the first section's page so the license section begins at the top of a new
            // page, where OnStartPage adds the header again.
            doc.NewPage();

            /***********JALDEREN License************/
            mainTbl = new PdfPTable(1);
            mainTbl.WidthPercentage = 100;
            // tblTitle still carries its padding from the first section, so this heading matches
            // the earlier section headings.
            tblTitle.Phrase = new Phrase("BravaTia License", tahomaBig);
            mainTbl.AddCell(tblTitle);

            // Row 0 of jalderenLicense holds the general license fields and rows 1 onward hold
            // features, so the list must have at least one entry or indexing throws.
            var jalderenTbl1 = new PdfPCell(BuildJalderenLicenseGeneralTbl(jalderenLicense));
            jalderenTbl1.Border = 0;
            mainTbl.AddCell(jalderenTbl1);

            // A borderless cell holding only a newline puts one line of space between the general
            // license block and the feature table.
            var dummySpacer = new PdfPCell(new Phrase(Chunk.Newline));
            dummySpacer.Border = 0;
            mainTbl.AddCell(dummySpacer);

            var jalderenTbl = new PdfPCell(BuildJalderenLicenseTbl(jalderenLicense));
            jalderenTbl.Border = 0;
            mainTbl.AddCell(jalderenTbl);

            doc.Add(mainTbl);

            /**********************************/


            doc.Close();
            // The stream is returned after doc.Close has written the final page and its footer
            // into it.
            return memStream;
        }

        /// <summary>
        /// Support report: eight sections in fixed order (versions, memory, license servers, port
        /// files, brokers, routers, configuration and LDAP synchronizations), each a titled table
        /// followed by a placeholder line when its list is empty.
        /// </summary>
        public static MemoryStream PrintSupportReport(List<SupportReportServer> serversList, List<string> serversListPorts, List<string> versions, List<string> brokers, List<string> routers, List<string> cnfListStr,
            List<string> cnfLdaps, List<string> memList,  string fielNameOnFooter)
        {
            _fileNameOnFooter = fielNameOnFooter;
            var doc = new Document(PageSize.A4, docMargin[0], docMargin[1], docMargin[2], docMargin[3]);
            var memStream = new MemoryStream();
            var writer = PdfWriter.GetInstance(doc, memStream);
            var pageEventHandler = new AuditHeaderFooter();
            writer.PageEvent = pageEventHandler;

            doc.Open();

            var mainTbl = new PdfPTable(1);
            mainTbl.WidthPercentage = 100;

            //Header Title
            var headTitle = new PdfPCell(new Phrase("BravaTia Support Report", tahomaVeryBig));
            headTitle.Border = 0;
            headTitle.HorizontalAlignment = Element.ALIGN_CENTER;
            headTitle.PaddingBottom = 10.0f;
            mainTbl.AddCell(headTitle);

            // Declared outside the lambda so the helper can assign it; the lambda captures both
            // this variable and mainTbl.
            PdfPCell tblCell = null;

            // Helper for adding table to main report and printing No data available if collection is empty
            var formTable = new Action<PdfPTable, ICollection, float>((table, coll, padRight) =>
            {
                tblCell = new PdfPCell(table);
                tblCell.Border = 0;
                // A negative padRight, as the -1 in the calls below, leaves the cell's default
                // right padding so the table spans the full width. A value of 200 narrows it to
                // about 315 points.
                if (padRight >= 0)
                    tblCell.PaddingRight = padRight;
                mainTbl.AddCell(tblCell);
                // An empty list still produces the table with its title and column headers, so
                // this extra row tells the reader the section has no data rather than leaving a
                // bare header.
                if (coll == null || coll.Count == 0)
                {
                    var noDataCell = new PdfPCell();
                    noDataCell.Border = 0;
                    noDataCell.HorizontalAlignment = Element.ALIGN_CENTER;
                    noDataCell.Phrase = new Phrase("No data available", tahomaBdGray);
                    mainTbl.AddCell(noDataCell);
                }
            });

            // Sections appear in the order of these calls. Each Build helper runs before formTable
            // is entered and adds its own title row through PutTblHeader.
            formTable(BuildVersionsTbl(versions), versions, 200f);
            formTable(BuildMemoryTbl(memList), memList, 200f);
            formTable(BuildLMTbl(serversList), serversList, -1);
            formTable(BuildPortFilesTbl(serversListPorts), serversListPorts, -1);
            formTable(BuildBrokerTbl(brokers), brokers, -1);
            formTable(BuildRouterTbl(routers), routers, -1);
            formTable(BuildCnfgTbl(cnfListStr), cnfListStr, -1);
            formTable(BuildCnfLdapsTbl(cnfLdaps), cnfLdaps, -1);

            doc.Add(mainTbl);

            doc.Close();
            return memStream;
        }
        /// <summary>
        /// Adds the section title as the first row of tbl, spanning every column, so the title
        /// belongs to the table itself rather than being a separate row of the main table. Call it
        /// before any column-header cells are added.
        /// </summary>
        static void PutTblHeader(string tblTitle, PdfPTable tbl)
        {
            var tt = new PdfPCell(new Phrase(tblTitle, tahomaBig));
            tt.Border = 0;
            tt.PaddingTop = 18.0f;
            tt.PaddingBottom = 6.0f;
            tt.Colspan = tbl.NumberOfColumns;

            tbl.AddCell(tt);
        }

        /// <summary>
        /// Two-column vendor table. Each entry is split on commas and its first two fields fill
        /// Vendor and Quantity, so "a,3" gives the row "a | 3". Every entry needs at least one
        /// comma or words[1] throws IndexOutOfRangeException, and fields after the second are
        /// dropped.
        /// </summary>
        private static PdfPTable BuildVendorsTbl(List<string> vendors)
        {
            var tbl = new PdfPTable(new float[] { 70, 30 });
            var title = new PdfPCell(new Phrase("Vendor", tahomaBd)) { Padding = 3.0f };
            tbl.AddCell(title);
            title.Phrase = new Phrase("Quantity");
            tbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            foreach (string str in vendors)
            {
                string[] words = str.Split(new char[1] { ',' });

                tblCell.Phrase = new Phrase(words[0], tahomaBd);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(words[1], tahomaBd);
                tbl.AddCell(tblCell);
            }
            return tbl;
        }
        /// <summary>
        /// Single-column overload, the one PrintAuditReport selects. Each vendor string becomes one
        /// row in the small font without splitting, so commas inside a name stay in its cell.
        /// </summary>
        private static PdfPTable BuildVendorsTbl(IList<string> vendors)
        {
            // Relative width array with a single entry; one column takes the whole width of the
            // enclosing cell whatever the number is.
            var tbl = new PdfPTable(new float[] { 70 });
            var title = new PdfPCell(new Phrase("Vendor", tahomaBd)) { Padding = 3.0f };
       
            tbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f};


            foreach (string vendor in vendors)
            {
                tblCell.Phrase = new Phrase(vendor, tahomaSml);
                tbl.AddCell(tblCell);
            }
            return tbl;
        }
        /// <summary>
        /// Eight columns whose relative widths sum to 100. Each port fills one row, starting with a
        /// 1-based number taken from the list index, so the first port is numbered 1.
        /// </summary>
        private static PdfPTable BuildPortsTbl(List<AuditReportPort> ports)
        {
            var tbl = new PdfPTable(new float[] { 5, 20, 12, 12, 10, 14, 7, 20 })
            {
                WidthPercentage = 100
            };
            var title = new PdfPCell(new Phrase("#", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("License Manager", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Format", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Since", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Status", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Host", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Port", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Vendors", tahomaBd);
            tbl.AddCell(title);

            // One padded cell is reused for every data value; only its Phrase changes between
            // AddCell calls.
            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < ports.Count; i++)
            {
                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                // The eight AddCell calls per port must stay in step with the eight widths above,
                // or the next port's values wrap into the wrong columns.
                tblCell.Phrase = new Phrase(ports[i].Description, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(ports[i].LmType, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(ports[i].Since, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(ports[i].Status, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(ports[i].Host, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(ports[i].Port, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(ports[i].Vendors, tahomaSml);
                tbl.AddCell(tblCell);
            }
                return tbl;
        }
        /// <summary>
        /// Broker table whose nine relative widths sum to 87, so the # column takes 5/87, about 5.7
        /// percent of the row. Each broker string supplies the eight fields after the row number.
        /// An entry with another field count shifts every later cell, and a field containing a
        /// comma splits into two cells.
        /// </summary>
        private static PdfPTable BuildBrokerTbl(List<string> brokers)
        {
            var tbl = new PdfPTable(new float[] { 5, 12, 12, 12, 12, 14, 7, 7, 6 })
            {
                WidthPercentage = 100
            };

            // The title row is added before the column headers so it sits at the top and spans all
            // nine columns.
            PutTblHeader("Broker List", tbl);

            var title = new PdfPCell(new Phrase("#", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("Hostname", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("IP", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Local Time", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Time Zone", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Installation Path", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Broker Version", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Java Version", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Broker State", tahomaBd);
            tbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < brokers.Count; i++)
            {
                // Each field becomes one cell without trimming, so spaces after commas stay in the
                // text.
                string[] words = brokers[i].Split(new char[1] { ',' });

                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                foreach(string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    tbl.AddCell(tblCell);
                }
            }
            return tbl;
        }

        /// <summary>
        /// Router table with eleven columns whose relative widths sum to 102, so each router needs
        /// ten comma fields after the row number. For example, an entry with nine fields fills only
        /// ten cells, and the next router's number lands in the last column of the current row.
        /// </summary>
        private static PdfPTable BuildRouterTbl(List<string> routers)
        {
            var tbl = new PdfPTable(new float[] { 5, 10, 10, 5, 10, 10, 10, 10, 10, 10, 12 })
            {
                WidthPercentage = 100
            };
            PutTblHeader("Router List", tbl);

            var title = new PdfPCell(new Phrase("#", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("Hostname", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("IP", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Enabled", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Configured Date", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Router Version", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Activity Log Interval", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Keepalive Interval", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Statistics Interval", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Group ID", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Description", tahomaBd);
            tbl.AddCell(title);

            
            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < routers.Count; i++)
            {
                string[] words = routers[i].Split(new char[1] { ',' });

                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    tbl.AddCell(tblCell);
                }
            }
            return tbl;
        }

        /// <summary>
        /// Configuration table: row number, parameter name and value, so each entry must hold
        /// exactly one comma. "n,a,b" fills the row as "1 | n | a", and then b takes the # column
        /// of the next row, pushing the next entry's number into the Parameter Name column.
        /// </summary>
        private static PdfPTable BuildCnfgTbl(List<string> configs)
        {
            var tbl = new PdfPTable(new float[] { 5, 20, 20 })
            {
                WidthPercentage = 100
            };
            PutTblHeader("Configuration List", tbl);

            var title = new PdfPCell(new Phrase("#", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("Parameter Name", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Parameter Value", tahomaBd);
            tbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < configs.Count; i++)
            {
                string[] words = configs[i].Split(new char[1] { ',' });

                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    tbl.AddCell(tblCell);
                }
            }
            return tbl;
        }

        /// <summary>
        /// LDAP synchronization table: a row number plus five comma fields per entry, matching the
        /// Name, Sync Interval, Enabled, Created Time and Recent Sync Time headers.
        /// </summary>
        private static PdfPTable BuildCnfLdapsTbl(List<string> cnfLdaps)
        {
            var tbl = new PdfPTable(new float[] { 5, 10, 10, 8, 16, 16 })
            {
                WidthPercentage = 100
            };
            PutTblHeader("Ldap Synchronizations List", tbl);

            var title = new PdfPCell(new Phrase("#", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("Name", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Sync Interval", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Enabled", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Created Time", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Recent Sync Time", tahomaBd);
            tbl.AddCell(title);


            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < cnfLdaps.Count; i++)
            {
                string[] words = cnfLdaps[i].Split(new char[1] { ',' });

                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    tbl.AddCell(tblCell);
                }
            }
            return tbl;
        }

        /// <summary>
        /// License server table built from typed objects rather than split strings, so each row
        /// gets exactly ten cells. Its four flag columns use star headings, explained by a legend
        /// appended after the last row.
        /// </summary>
        private static PdfPTable BuildLMTbl(List<SupportReportServer> servers)
        {
            var tbl = new PdfPTable(new float[] { 5, 17, 8, 8, 5, 5, 5, 5, 7, 13})
            {
                WidthPercentage = 100
            };
            PutTblHeader("License Servers List", tbl);

            var title = new PdfPCell(new Phrase("#", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("License Manager", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Type", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Time Zone", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("*", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("**", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("***", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("****", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("RMS Vendor Name", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Ports and Hosts", tahomaBd);
            tbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < servers.Count; i++)
            {
                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(servers[i].Description, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(servers[i].LmType, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(servers[i].TimeZone, tahomaSml);
                tbl.AddCell(tblCell);

                // IsTriad is passed as it is, while the next three values go through ToString.
                tblCell.Phrase = new Phrase(servers[i].IsTriad, tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(servers[i].ServerSideSampling.ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(servers[i].HasLicenseFile.ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(servers[i].ShowAllocations.ToString(), tahomaSml);
                tbl.AddCell(tblCell);

                tblCell.Phrase = new Phrase(servers[i].VendorName, tahomaSml);
                tbl.AddCell(tblCell);

                // Each '+' in Ports is shown as ',', so "a+b" appears as "a,b"; a null Ports
                // throws NullReferenceException here.
                tblCell.Phrase = new Phrase(servers[i].Ports.Replace('+',','), tahomaSml);
                tbl.AddCell(tblCell);
            }
            // The legend is added after the data rows, so it appears beneath the table, each line
            // spanning all ten columns.
            BuildLMLegendCell(tbl);
            return tbl;
        }
        /// <summary>
        /// Port file table: a row number plus four comma fields per entry, for License Manager,
        /// Port, File Name and Path On Host; a comma inside a path splits it across two cells.
        /// </summary>
        private static PdfPTable BuildPortFilesTbl(List<string> serverPorts)
        {
           var portsTbl = new PdfPTable(new float[] { 5, 20, 10, 20, 30 })
            {
                WidthPercentage = 100
            };
            PutTblHeader("License Server Port Files for Download", portsTbl);

            var title = new PdfPCell(new Phrase("#", tahomaBd));
            portsTbl.AddCell(title);
            title.Phrase = new Phrase("License Manager", tahomaBd);
            portsTbl.AddCell(title);
            title.Phrase = new Phrase("Port", tahomaBd);
            portsTbl.AddCell(title);
            title.Phrase = new Phrase("File Name", tahomaBd);
            portsTbl.AddCell(title);
            title.Phrase = new Phrase("Path On Host", tahomaBd);
            portsTbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < serverPorts.Count; i++)
            {
                string[] words = serverPorts[i].Split(new char[1] { ',' });

                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                portsTbl.AddCell(tblCell);

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    portsTbl.AddCell(tblCell);
                }
            }

            return portsTbl;
        }
        /// <summary>
        /// Appends four borderless full-width rows that explain the star headings. The star counts
        /// here must match the order of the flag columns in BuildLMTbl.
        /// </summary>
        private static void BuildLMLegendCell(PdfPTable lmTbl)
        {
            string isTriad             = "*    - Is Triad Flag";
            string serverSideSampling  = "**   - Server Side Sampling Flag";
            string hasLicenseFile      = "***  - License File Reading Flag";
            string showAllocations     = "**** - ShowAllocations Flag";

            var cell = new PdfPCell(new Phrase(isTriad, tahomaSml))
            {
                Colspan = lmTbl.NumberOfColumns,
                Border = 0
            };
            lmTbl.AddCell(cell);

            cell.Phrase = new Phrase(serverSideSampling, tahomaSml);
            lmTbl.AddCell(cell);

            cell.Phrase = new Phrase(hasLicenseFile, tahomaSml);
            lmTbl.AddCell(cell);

            cell.Phrase = new Phrase(showAllocations, tahomaSml);
            lmTbl.AddCell(cell);
        }

        /// <summary>
        /// Versions table: row number, component name and version, so each entry needs exactly one
        /// comma. For example, "x,1.2" at index 0 yields the row "1 | x | 1.2".
        /// </summary>
        private static PdfPTable BuildVersionsTbl(List<string> versions)
        {
            var verTbl = new PdfPTable(new float[] { 5, 30, 30 })
            {
                WidthPercentage = 100
            };
            PutTblHeader("Versions", verTbl);

            var title = new PdfPCell(new Phrase("#", tahomaBd));
            verTbl.AddCell(title);
            title.Phrase = new Phrase("Component Name", tahomaBd);      
            verTbl.AddCell(title);
            title.Phrase = new Phrase("Version", tahomaBd);
            verTbl.AddCell(title);

            var tblCell = new PdfPCell() {Padding = 3.0f};

            for (int i = 0; i < versions.Count; i++)
            {
                string[] words = versions[i].Split(new char[1] { ','});
                tblCell.Phrase = new Phrase((i + 1).ToString(), tahomaSml);
                verTbl.AddCell(tblCell);

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    verTbl.AddCell(tblCell);
                }
            }

            return verTbl;
        }
             
        /// <summary>
        /// Memory table without row numbers. Each entry should produce two pieces, for Type and
        /// Size; a different count shifts later cells across rows.
        /// </summary>
        private static PdfPTable BuildMemoryTbl(IList<string> memList)
        {
            var memTbl = new PdfPTable(new float[] { 30, 30 })
            {
                WidthPercentage = 100
            };
            PutTblHeader("Memory Details", memTbl);

            var title = new PdfPCell(new Phrase("Type", tahomaBd));
            memTbl.AddCell(title);
            title.Phrase = new Phrase("Size", tahomaBd);
            memTbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < memList.Count; i++)
            {
                // Splitting on the two-character separator ",," keeps single commas inside a
                // value, so "a,,1,024" gives "a" and "1,024". RemoveEmptyEntries drops blank
                // pieces, so "a,,,,b" gives "a", "" and "b", and then just "a" and "b".
                string[] words = memList[i].Split(new string[1] { ",," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    memTbl.AddCell(tblCell);
                }
            }
            return memTbl;
        }
   
        /// <summary>
        /// Unique users table with no row-number column. Each entry's three comma fields fill From,
        /// To and Quantity directly, so an entry with only two fields pulls the next entry's first
        /// field into its Quantity column.
        /// </summary>
        private static PdfPTable BuildUniqueUsersTbl(List<string> uUsers)
        {
            var tbl = new PdfPTable(new float[] { 40, 40, 20 })
            {
                WidthPercentage = 100
            };
            var title = new PdfPCell(new Phrase("From", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("To", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Quantity", tahomaBd);
            tbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < uUsers.Count; i++)
            {
                string[] words = uUsers[i].Split(new char[1] { ',' });
                
                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    tbl.AddCell(tblCell);
                }
            }

            return tbl;
        }

        /// <summary>
        /// Same From, To and Quantity layout as the unique users table, built from the Active Agent
        /// list. It is only called when that list is non-null and IsNullOrEmpty reports it as
        /// non-empty.
        /// </summary>
        private static PdfPTable BuildActiveAgentUsersTbl(List<string> aaUsers)
        {
            var tbl = new PdfPTable(new float[] { 40, 40, 20 })
            {
                WidthPercentage = 100
            };
            var title = new PdfPCell(new Phrase("From", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("To", tahomaBd);
            tbl.AddCell(title);
            title.Phrase = new Phrase("Quantity", tahomaBd);
            tbl.AddCell(title);

            var tblCell = new PdfPCell() { Padding = 3.0f };

            for (int i = 0; i < aaUsers.Count; i++)
            {
                string[] words = aaUsers[i].Split(new char[1] { ',' });

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    tbl.AddCell(tblCell);
                }
            }

            return tbl;
        }

        /// <summary>
        /// Lays out the comma fields of entry 0 two per row in bold, with no borders, then adds one
        /// blank cell. With "a,b,c" the rows are "a | b" and "c | blank"; with "a,b" the blank cell
        /// starts a second row on its own.
        /// </summary>
        private static PdfPTable BuildJalderenLicenseGeneralTbl(List<string> jalderenLic)
        {
            var tbl = new PdfPTable(new float[] { 70, 70 })
            {
                WidthPercentage = 100
            };

            var words = jalderenLic[0].Split(new char[1] { ',' });

            var tblCell = new PdfPCell();
            tblCell.Border = 0;
            tblCell.Colspan = 1;
            
            foreach (string s in words)
            {
                tblCell.Phrase = new Phrase(s, tahomaBd);
                tbl.AddCell(tblCell);
            }

            var dummySpacer = new PdfPCell();
            dummySpacer.Border = 0;
            tbl.AddCell(dummySpacer);

            return tbl;
        }

        /// <summary>
        /// Feature table with relative widths 70, 15 and 30 (sum 115), so the Feature column takes
        /// about 61 percent of the width and each entry needs three comma fields.
        /// </summary>
        private static PdfPTable BuildJalderenLicenseTbl(List<string> jalderenLic) {
            var tbl = new PdfPTable(new float[] { 70, 15, 30  })
            {
                WidthPercentage = 100
            };

            var title = new PdfPCell(new Phrase("Feature", tahomaBd));
            tbl.AddCell(title);
            title = new PdfPCell(new Phrase("Version", tahomaBd));
            tbl.AddCell(title);
            title.Phrase = new Phrase("Quantity", tahomaBd);
            tbl.AddCell(title);
            

            var tblCell = new PdfPCell() { Padding = 3.0f };

            // The loop starts at 1 because entry 0 is the general line printed by
            // BuildJalderenLicenseGeneralTbl. Each feature entry needs exactly 3 comma fields: feature,
            // version and quantity.
            for (int i = 1; i < jalderenLic.Count; i++)
            {
                string[] words = jalderenLic[i].Split(new char[1] { ',' });

                foreach (string s in words)
                {
                    tblCell.Phrase = new Phrase(s, tahomaSml);
                    tbl.AddCell(tblCell);
                }
            }
            return tbl;
        }

        /// <summary>
        /// Page-event helper attached to both reports. It builds the header once per document, adds
        /// it to the content at the start of every page and draws a fresh footer at the bottom of
        /// every page.
        /// </summary>
        private class AuditHeaderFooter : PdfPageEventHelper
        {
            #region properties
            /// <summary>
            /// Direct content layer captured on open; OnEndPage draws the footer on it at an
            /// absolute position, outside the normal content flow.
            /// </summary>
            PdfContentByte cb;

            /// <summary>
            /// Built once in OnOpenDocument and reused for every page, so its timestamp is the time
            /// the document was opened, not the time each page was written.
            /// </summary>
            PdfPTable headTbl;

            PdfPCell h1LineN;
            PdfPCell h1LineHP;
            PdfPCell h2Line;
            PdfPCell spacer;

            /// <summary>
            /// Rebuilt on each OnEndPage call so every page gets its own page number.
            /// </summary>
            PdfPTable footTbl;
            PdfPCell pageNumCell;
            PdfPCell filNameCell;
            #endregion

            #region Public Methods
            // we override the onOpenDocument method
            public override void OnOpenDocument(PdfWriter writer, Document document)
            {
                // OnOpenDocument runs once per document, so the header and file-name cell built
                // here are shared by all its pages.
                cb = writer.DirectContent;

                // header
                iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(Properties.Resources.BRAVATIA_LOGO);
                // Halves the logo's size before it is placed in the 20-percent column.
                logo.ScalePercent(50f);
                h1LineN = new PdfPCell(logo);
                h1LineN.Border = 0;

                // Invariant culture keeps the month abbreviation in English whatever the server's
                // culture is.
                h1LineHP = new PdfPCell(new Phrase(DateTime.Now.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture), tahomaSml));
                h1LineHP.Border = 0;
                h1LineHP.HorizontalAlignment = Element.ALIGN_RIGHT;
                h1LineHP.PaddingTop = 8f;

                h2Line = new PdfPCell(new Phrase("www.product.example", tahomaBdGray));
                h2Line.PaddingBottom = 6f;
                h2Line.Border = 0;
                // Border = 0 clears every side, and setting a bottom width then restores only the
                // bottom edge, giving a 2-point dark gray rule under the header across both
                // columns.
                h2Line.BorderWidthBottom = 2.0f;
                h2Line.BorderColorBottom = BaseColor.DarkGray;
                h2Line.Colspan = 2;

                spacer = new PdfPCell();
                spacer.MinimumHeight = 10.0f;
                spacer.Border = 0;
                spacer.Colspan = 2;

                // Two columns at relative widths 20 and 80: the logo on the left and the
                // right-aligned timestamp beside it, followed by the full-width rule line and a
                // 10-point spacer row.
                headTbl = new PdfPTable(new float[] { 20, 80 });
                headTbl.WidthPercentage = 100;
                headTbl.AddCell(h1LineN);
                headTbl.AddCell(h1LineHP);
                headTbl.AddCell(h2Line);
                headTbl.AddCell(spacer);

                // footer
                filNameCell = new PdfPCell(new Phrase(_fileNameOnFooter, tahomaSml));
                filNameCell.Border = 0;

            }

            // we override the onStartPage method
            public override void OnStartPage(PdfWriter writer, Document document)
            {
                // The header is added into the page's content flow, so it takes space below the
                // top margin and pushes the report body down on every page.
                document.Add(headTbl);
            }

            // we override the onEndPage method
            public override void OnEndPage(PdfWriter writer, Document document)
            {
                base.OnEndPage(writer, document);

                int pageN = writer.PageNumber;
                var cLayout = document.PageSize;


                // A new cell for each page carries the current number, for example "Page 3" on the
                // third page.
                pageNumCell = new PdfPCell(new Phrase("Page " + pageN));
                pageNumCell.HorizontalAlignment = Element.ALIGN_CENTER;
                pageNumCell.Border = 0;

                // Three equal columns: the file name on the left, the page number centered in the
                // middle, and an empty third cell that completes the row.
                footTbl = new PdfPTable(3);
                footTbl.AddCell(filNameCell);
                footTbl.AddCell(pageNumCell);
                // The middle cell was already added with "Page N", so blanking the Phrase now only
                // affects the third cell added next.
                pageNumCell.Phrase = new Phrase("");

                footTbl.AddCell(pageNumCell);

                // WriteSelectedRows needs an absolute width; on A4 with 40-point margins this is
                // 555 minus 40, or 515 points.
                footTbl.TotalWidth = cLayout.GetRight(document.RightMargin) - cLayout.GetLeft(document.LeftMargin);
                // Writes every row (0 to -1) with the table's top-left corner at the left margin
                // and y = 40, the bottom margin line, so the footer hangs down into the bottom
                // margin below the body.
                footTbl.WriteSelectedRows(0, -1, cLayout.GetLeft(document.LeftMargin), cLayout.GetBottom(document.BottomMargin), cb);

            }
            #endregion

        }
    }
}
