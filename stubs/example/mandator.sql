-- The example mandator, synced from stubs/example/directory.json.
insert into mandator (id, name, baseveldabexurl, active, defaultorganisationunit, azuresync) values (
  'a1b2c3d4-0000-4000-8000-000000000001', 'Example', 'http://localhost/veldabex', true, 'a1b2c3d4-0000-4000-8000-0000000000a1',
  '<AzureSync>
     <RoleMapping azureGroup="Veldabex Users" veldabexRole="User" veldabexRoleId="10" />
     <RoleMapping azureGroup="Veldabex Admins" veldabexRole="Administrator" veldabexRoleId="20" />
     <ClaimMapping veldabexClaim="Logon" azureClaim="UserPrincipalName" />
     <ClaimMapping veldabexClaim="FirstName" azureClaim="GivenName" />
     <ClaimMapping veldabexClaim="LastName" azureClaim="Surname" />
     <ClaimMapping veldabexClaim="Email" azureClaim="Mail" />
     <ClaimMapping veldabexClaim="BusinessContact.City" azureClaim="City" />
     <ClaimMapping veldabexClaim="BusinessContact.Phone" azureClaim="BusinessPhones" />
     <ClaimMapping veldabexClaim="BusinessContact.CountryValue" azureClaim="Country" />
     <CountryMapping azureCountry="Germany" veldabexCountryCode="DE" />
     <CountryMapping azureCountry="Austria" veldabexCountryCode="AT" />
   </AzureSync>');
insert into users (mandatorid, logon) values ('a1b2c3d4-0000-4000-8000-000000000001', 'azuresync.script');
update mandator set scriptuserid = (select id from users where logon = 'azuresync.script');
insert into configuration (key, mandatorid, value) values
  ('AzureSyncAppId', 'a1b2c3d4-0000-4000-8000-000000000001', '0c7e5a1f-3d2b-4c6a-9e8f-7b6a5c4d3e2f'),
  ('AzureTenantId', 'a1b2c3d4-0000-4000-8000-000000000001', '9d8c7b6a-5f4e-4d3c-8b2a-1f0e9d8c7b6a');
