/*
 * Reads import files through VaultImportExportService.ReadItems and compares the resulting items'
 * fields. Each case writes its input to a fresh temp file whose extension picks the format, reads
 * it back, then deletes the file. The CSV cases vary only the header row and the quoting, and the
 * other-app cases cover ZIP, record-separated and nested JSON layouts. The last test writes items
 * with WriteItems in each of the app's own formats and expects ReadItems to return them unchanged.
 */
using System.IO;
using System.IO.Compression;
using Obdavex.ViewModels.HomeStack;
using Xunit;

namespace Obdavex.Tests
{
    /// <summary>Import files read into items, as the import panel's sources write them.</summary>
    public class VaultImportReadTests
    {
        /// <summary>
        /// The first header has no name column, so the expected name is the URL's host. The second
        /// needs its quoted comma and doubled quote unescaped, and the fourth ends rows with CRLF
        /// and a trailing line break. The fifth has an empty username and expects the email column
        /// instead.
        /// </summary>
        [Theory]
        [InlineData("url,username,password,httpRealm,formActionOrigin,guid,timeCreated,timeLastUsed,timePasswordChanged\nhttps://mail.example/login,alice,pw1,,,{1},1,1,1", "mail.example", "https://mail.example/login", "alice", "pw1")]
        [InlineData("Title,URL,Username,Password,Notes,OTPAuth\n\"Mail, work\",https://mail.example/,alice,\"p\"\"w,1\",,", "Mail, work", "https://mail.example/", "alice", "p\"w,1")]
        [InlineData("folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n,,login,Mail,,,0,https://mail.example/,alice,pw1,", "Mail", "https://mail.example/", "alice", "pw1")]
        [InlineData("url,username,password,totp,extra,name,grouping,fav\r\nhttps://mail.example/,alice,pw1,,,Mail,,0\r\n", "Mail", "https://mail.example/", "alice", "pw1")]
        [InlineData("type,name,url,email,username,password,note,totp,createTime,modifyTime,vault\nlogin,Mail,https://mail.example/,alice@mail.example,,pw1,,,1,1,Personal", "Mail", "https://mail.example/", "alice@mail.example", "pw1")]
        public void EachSourcesCsvHeaderReadsIntoItems(string csv, string name, string url, string username, string password)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".csv");
            File.WriteAllText(path, csv);

            // Assert.Single requires exactly one item per data row, so the trailing line break in
            // the fourth case must not yield an empty item.
            var item = Assert.Single(VaultImportExportService.ReadItems(path));
            Assert.Equal((name, url, username, password), (item.Name, item.Url, item.Username, item.Password));
            File.Delete(path);
        }

        // 1PUX: a ZIP holding export.data. 1PIF: records between "***" lines. Proton Pass: items under
        // vaults by id. Bitwarden: a secure note's null "login" comes before the login.
        [Theory]
        [InlineData(".1pux", "{'accounts':[{'vaults':[{'items':[{'overview':{'title':'Mail','url':'https://mail.example/'},'details':{'loginFields':[{'value':'alice','designation':'username'},{'value':'pw1','designation':'password'}],'notesPlain':'hi','sections':[{'fields':[{'value':{'totp':'otpauth://totp/x'}}]}]}}]}]}]}")]
        [InlineData(".1pif", "{'title':'Mail','location':'https://mail.example/','secureContents':{'fields':[{'value':'alice','designation':'username'},{'value':'pw1','designation':'password'}],'notesPlain':'hi','sections':[{'fields':[{'n':'TOTP_1','v':'otpauth://totp/x'}]}]}}\n***5642bee8-a5ff-11dc-8314-0800200c9a66***\n")]
        [InlineData(".json", "{'vaults':{'v1':{'items':[{'data':{'metadata':{'name':'Mail','note':'hi'},'content':{'itemUsername':'','itemEmail':'alice','password':'pw1','urls':['https://mail.example/'],'totpUri':'otpauth://totp/x'}}}]}}}")]
        [InlineData(".json", "{'items':[{'type':2,'name':'Note','notes':'n','login':null},{'name':'Mail','notes':'hi','login':{'uris':[{'uri':'https://mail.example/'}],'username':'alice','password':'pw1','totp':'otpauth://totp/x'}}]}")]
        public void OtherAppsExportsReadIntoItems(string extension, string json)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            // Single quotes keep the JSON readable inside the attributes and become double quotes
            // here. For .1pux the text goes into an export.data entry of a new ZIP.
            if (extension == ".1pux")
                using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("export.data").Open()))
                    writer.Write(json.Replace('\'', '"'));
            else File.WriteAllText(path, json.Replace('\'', '"'));

            // The last item is taken because the Bitwarden case puts a secure note before the
            // login.
            var item = VaultImportExportService.ReadItems(path)[^1];
            Assert.Equal(("Mail", "https://mail.example/", "alice", "pw1", "hi", "otpauth://totp/x"), (item.Name, item.Url, item.Username, item.Password, item.Notes, item.Totp));
            File.Delete(path);
        }

        [Theory]
        [InlineData(".csv")]
        [InlineData(".json")]
        [InlineData(".txt")]
        [InlineData(".zip")]
        public void OwnExportReadsBackTheSameItems(string extension)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            // The quote and comma in the password and the line break in the notes test each
            // format's escaping.
            var written = new VaultImportItem { Name = "Mail", Url = "https://mail.example/", Username = "alice", Password = "p\"w,1", Notes = "two\nlines", Totp = "GEZDGNBV" };
            VaultImportExportService.WriteItems(path, new[] { written, new VaultImportItem { Name = "Note only", Notes = "n" } });

            var read = VaultImportExportService.ReadItems(path);
            // The second item has only a name and notes, so a count of 2 shows that items without
            // login fields survive the round trip.
            Assert.Equal(2, read.Count);
            Assert.Equal((written.Name, written.Url, written.Username, written.Password, written.Notes, written.Totp),
                         (read[0].Name, read[0].Url, read[0].Username, read[0].Password, read[0].Notes, read[0].Totp));
            File.Delete(path);
        }
    }
}
