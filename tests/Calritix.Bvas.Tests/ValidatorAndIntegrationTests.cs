/*
 * Tests the company and identity field validators, where a null result means the value is accepted
 * and a message means it is refused. It also tests the ERP integration pieces: the connector
 * factory that picks a source from the per-year settings, the connection tester and the
 * application connection string builder. The integration tests use in-memory repository doubles,
 * so no database is touched.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Settings;
using Calritix.Bvas.Core.Validation;
using Calritix.Bvas.Integration;
using Calritix.Bvas.Integration.Erp;
using Calritix.Bvas.Integration.Manual;

namespace Calritix.Bvas.Tests;

public sealed class ValidatorAndIntegrationTests
{
    /// <summary>
    /// A null email passes, so the field is optional. A domain without a dot and a non-ASCII local
    /// part are refused.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("ad.soyad@firma.com.tr", true)]
    [InlineData("ad@firma", false)]
    [InlineData("şahin@firma.com", false)]
    public void Email_shape(string? value, bool valid) => Assert.Equal(valid, CompanyFieldValidator.ValidateEmail(value) is null);

    /// <summary>
    /// The suffix check ignores case, so the upper-case KEP.TR ending is accepted.
    /// </summary>
    [Theory]
    [InlineData("firma@hs01.KEP.TR", true)]
    [InlineData("firma@firma.com.tr", false)]
    public void Kep_address_must_end_in_kep_tr(string value, bool valid) => Assert.Equal(valid, CompanyFieldValidator.ValidateKepAddress(value) is null);

    [Theory]
    [InlineData("1234567890123456", true)]
    [InlineData("123456789012345", false)]
    public void Detsis_has_sixteen_digits(string value, bool valid) => Assert.Equal(valid, CompanyFieldValidator.ValidateDetsisNo(value) is null);

    /// <summary>
    /// The two failing cases cover the two checks. 1234567891 differs from the valid 1234567890
    /// only in its last digit, so it fails the check-digit test. The five-digit value is refused by
    /// the length test instead.
    /// </summary>
    [Theory]
    [InlineData("1234567890", null)]
    [InlineData("1234567891", "sağlama")]
    [InlineData("12345", "10 haneli")]
    public void Company_tax_id_checks_length_and_check_digit(string value, string? error)
    {
        var message = CompanyFieldValidator.ValidateTaxId(value);
        if (error is null) Assert.Null(message); else Assert.Contains(error, message);
    }

    /// <summary>
    /// Length picks the rule: 11 digits get the TC Kimlik No check, 10 digits get the Vergi Kimlik
    /// No check, and nine digits get the length message. "12a" gets the digits-only message rather
    /// than the length one, so non-digit input is refused before length is looked at. An 11-digit
    /// value starting with 0 is reported invalid.
    /// </summary>
    [Theory]
    [InlineData("10000000146", null)]
    [InlineData("10000000147", "TC Kimlik No geçersiz")]
    [InlineData("01000000146", "TC Kimlik No geçersiz")]
    [InlineData("9876543217", null)]
    [InlineData("9876543210", "Vergi Kimlik No geçersiz")]
    [InlineData("12a", "yalnızca rakam")]
    [InlineData("123456789", "11 hane")]
    public void Tckn_or_vkn_picks_the_algorithm_by_length(string value, string? error)
    {
        var message = IdentityFieldValidator.ValidateTcknOrVkn(value);
        if (error is null) Assert.Null(message); else Assert.Contains(error, message);
    }

    /// <summary>
    /// Spaces are removed before the check. Changing only the check digits from 33 to 34 makes the
    /// mod-97 test fail, and a foreign IBAN is refused on its country prefix alone.
    /// </summary>
    [Theory]
    [InlineData("TR33 0006 1005 1978 6457 8413 26", null)]
    [InlineData("TR34 0006 1005 1978 6457 8413 26", "sağlama")]
    [InlineData("DE89370400440532013000", "'TR' ile başlamalı")]
    public void Iban_is_normalized_and_checked_mod97(string value, string? error)
    {
        var message = IdentityFieldValidator.ValidateIban(value);
        if (error is null) Assert.Null(message); else Assert.Contains(error, message);
    }

    [Fact]
    public async Task Connector_factory_refuses_a_year_without_setting_and_picks_the_source_by_setting()
    {
        // Year 2022 has no setting, 2023 is a manual source and 2024 is an SQL source.
        var settings = new FiscalYearErpSettingRepositoryDouble();
        settings.Settings.Add(new FiscalYearErpSetting { FiscalYear = 2023, ErpType = ErpType.EDefter, ErpConnectionMode = ErpConnectionMode.Manual });
        settings.Settings.Add(new FiscalYearErpSetting { FiscalYear = 2024, ErpType = ErpType.Netsis, ErpConnectionMode = ErpConnectionMode.Sql, ServerName = "erp", DatabaseName = "PER9" });
        var factory = new ErpConnectorFactory(settings, new ManualErpDataRepositoryDouble(), null);

        // A year without a setting makes CreateAsync throw instead of falling back to a default
        // connector.
        await Assert.ThrowsAsync<InvalidOperationException>(() => factory.CreateAsync(7, 2022));
        Assert.IsType<ManualExcelErpConnector>(await factory.CreateAsync(7, 2023));
        var sql = await factory.CreateAsync(7, 2024);
        Assert.IsType<SqlErpConnector>(sql);
        // The connector's ErpType reports the enum name of the setting's ErpType.
        Assert.Equal("Netsis", sql.ErpType);
        // The SQL connector built here does not run named queries: ExecuteQueryAsync throws
        // NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => sql.ExecuteQueryAsync("personel", new Dictionary<string, object> { ["yil"] = 2024 }));
    }

    [Fact]
    public async Task Erp_connection_test_passes_manual_sources_and_refuses_incomplete_or_non_sql_server_settings()
    {
        var tester = new ErpConnectionTester();

        // An EDefter setting passes even in Sql mode with no server or database, so its connection
        // mode is not checked.
        Assert.True((await tester.TestAsync(new FiscalYearErpSetting { ErpType = ErpType.EDefter, ErpConnectionMode = ErpConnectionMode.Sql })).Success);
        // A server is given but the database is missing, and the exact message is asserted.
        var incomplete = await tester.TestAsync(new FiscalYearErpSetting { ErpType = ErpType.Logo, ErpConnectionMode = ErpConnectionMode.Sql, ServerName = "erp" });
        Assert.Equal((false, "Sunucu ve veritabanı adı girilmelidir."), (incomplete.Success, incomplete.Message));
        // Complete settings still fail when the provider is not SQL Server.
        var postgres = await tester.TestAsync(new FiscalYearErpSetting
        {
            ErpType = ErpType.Netsis, ErpConnectionMode = ErpConnectionMode.Sql, DatabaseProvider = DatabaseProvider.PostgreSql, ServerName = "erp", DatabaseName = "PER9",
        });
        Assert.False(postgres.Success);
        Assert.Contains("yalnızca MS SQL Server", postgres.Message);
    }

    [Fact]
    public void Application_connection_string_is_built_for_sql_server_only()
    {
        var provisioner = new ApplicationDatabaseProvisioner();
        var settings = new DatabaseConnectionSettings
        {
            ServerName = "db", Port = "14330", DatabaseName = "CALRITIX_BVAS", UseIntegratedSecurity = false, UserName = "bvas", Password = "p",
        };

        var connectionString = provisioner.BuildConnectionString(settings);

        // The port is appended to the server after a comma, which is the SQL Server form for a
        // non-default port.
        Assert.Contains("Data Source=db,14330", connectionString);
        Assert.Contains("Initial Catalog=CALRITIX_BVAS", connectionString);
        Assert.Contains("User ID=bvas", connectionString);
        // The same settings object is reused with only the provider changed, so the throw comes
        // from the provider alone.
        settings.Provider = DatabaseProvider.PostgreSql;
        Assert.Throws<NotSupportedException>(() => provisioner.BuildConnectionString(settings));
    }
}
