using System.IO;
using Obdavex.ViewModels.HomeStack;
using Xunit;

namespace Obdavex.Tests
{
    /// <summary>Import files read into items, as the import panel's sources write them.</summary>
    public class VaultImportReadTests
    {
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

            var item = Assert.Single(VaultImportExportService.ReadItems(path));
            Assert.Equal((name, url, username, password), (item.Name, item.Url, item.Username, item.Password));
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
            var written = new VaultImportItem { Name = "Mail", Url = "https://mail.example/", Username = "alice", Password = "p\"w,1", Notes = "two\nlines", Totp = "GEZDGNBV" };
            VaultImportExportService.WriteItems(path, new[] { written, new VaultImportItem { Name = "Note only", Notes = "n" } });

            var read = VaultImportExportService.ReadItems(path);
            Assert.Equal(2, read.Count);
            Assert.Equal((written.Name, written.Url, written.Username, written.Password, written.Notes, written.Totp),
                         (read[0].Name, read[0].Url, read[0].Username, read[0].Password, read[0].Notes, read[0].Totp));
            File.Delete(path);
        }
    }
}
