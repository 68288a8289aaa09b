#!/usr/bin/env bash
# Stand-in for the tax authority's issuing of a cash register's data files (part of the eKasa
# service stand-in). Writes identity.xml and authdata.xml (eu:AuthData with a PKCS#12 in the
# legacy PBE form Mono reads) for a test cash register.
# Usage: issue.sh OUTDIR DIC DKP PASSWORD [NOT_BEFORE NOT_AFTER]   (dates as YYYYMMDDHHMMSSZ)
set -euo pipefail
out=$1 dic=$2 dkp=$3 pass=$4
start=${5:-$(date -u -d '-1 day' +%Y%m%d%H%M%SZ)}
end=${6:-$(date -u -d '+2 years' +%Y%m%d%H%M%SZ)}
mkdir -p "$out"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
touch index.txt
echo 01 > serial
cat > ca.cnf <<CNF
[ca]
default_ca=d
[d]
database=index.txt
new_certs_dir=.
serial=serial
default_md=sha256
policy=p
unique_subject=no
[p]
commonName=supplied
organizationName=supplied
CNF
openssl req -new -newkey rsa:2048 -nodes -keyout key.pem -out req.csr -subj "/CN=$dkp/O=$dic" 2>/dev/null
openssl ca -batch -config ca.cnf -selfsign -keyfile key.pem -in req.csr -out cert.pem -startdate "$start" -enddate "$end" 2>/dev/null
openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
  -inkey key.pem -in cert.pem -name "$dkp" -out auth.p12 -passout "pass:$pass"
cd - >/dev/null
ns=http://financnasprava.sk/ekasa/udaje/schema/v2
cat > "$out/authdata.xml" <<XML
<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<eu:AuthData xmlns:eu="$ns"><eu:KeyStoreType>PKCS12</eu:KeyStoreType><eu:Data>$(base64 -w0 "$work/auth.p12")</eu:Data><eu:CertificateAlias>$dkp</eu:CertificateAlias></eu:AuthData>
XML
cat > "$out/identity.xml" <<XML
<?xml version="1.0" encoding="UTF-8"?>
<eu:IdentityData xmlns:eu="$ns">
  <eu:Dic>$dic</eu:Dic>
  <eu:Ico>${dic:2}</eu:Ico>
  <eu:IcDph>SK$dic</eu:IcDph>
  <eu:CorporateBodyFullName>Testovacia predajňa s.r.o.</eu:CorporateBodyFullName>
  <eu:PhysicalAddress>
    <eu:Country>SK</eu:Country>
    <eu:Municipality>Bratislava</eu:Municipality>
    <eu:StreetName>Hlavná</eu:StreetName>
    <eu:BuildingNumber>12</eu:BuildingNumber>
    <eu:PropertyRegistrationNumber>345</eu:PropertyRegistrationNumber>
    <eu:PostalCode>81101</eu:PostalCode>
  </eu:PhysicalAddress>
  <eu:OrganizationUnit>
    <eu:OrganizationUnitName>Predajňa Centrum</eu:OrganizationUnitName>
    <eu:CashRegisterCode>$dkp</eu:CashRegisterCode>
    <eu:CashRegisterType>STANDARD</eu:CashRegisterType>
    <eu:PhysicalAddress>
      <eu:Country>SK</eu:Country>
      <eu:Municipality>Trnava</eu:Municipality>
      <eu:StreetName>Obchodná</eu:StreetName>
      <eu:BuildingNumber>5</eu:BuildingNumber>
      <eu:PostalCode>91701</eu:PostalCode>
    </eu:PhysicalAddress>
  </eu:OrganizationUnit>
</eu:IdentityData>
XML
