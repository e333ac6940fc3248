#!/bin/sh
# Test A1 certificate for runs against the stand-in for the tax authorities' web services (stubs/Sefaz):
# made here with openssl (self-signed RSA 2048, one year) and put, with its private key, in Mono's
# CurrentUser\My store (~/.config/.mono), where the emitter looks first; --maquina adds it to
# LocalMachine\My too. The subject carries the company CNPJ as the libraries read it
# ("CN=<NAME>:<CNPJ>"). Nothing is kept but the store entry; it is never a real certificate.
#
#   stubs/Sefaz/make-test-certificate.sh [CNPJ] [NAME] [--maquina]
#   (defaults: 12345678000195 "EMPRESA TESTE LTDA", company 7 of stubs/EmissorApi/usuarios.json, for which
#   the emitter emits)
set -eu

CNPJ=12345678000195
NOME="EMPRESA TESTE LTDA"
MAQUINA=""
POSICAO=0
for ARGUMENTO in "$@"; do
    case "$ARGUMENTO" in
        --maquina) MAQUINA=1 ;;
        *) POSICAO=$((POSICAO + 1)); if [ "$POSICAO" -eq 1 ]; then CNPJ="$ARGUMENTO"; else NOME="$ARGUMENTO"; fi ;;
    esac
done

PASTA=$(mktemp -d)
trap 'rm -rf "$PASTA"' EXIT
SENHA=$(openssl rand -hex 12)

openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$PASTA/chave.pem" -out "$PASTA/cert.pem" \
    -subj "/C=BR/O=ICP-Brasil/OU=Certificado de teste A1/CN=$NOME:$CNPJ" 2>/dev/null
# Mono reads PKCS#12 with the legacy ciphers only.
openssl pkcs12 -export -inkey "$PASTA/chave.pem" -in "$PASTA/cert.pem" -passout "pass:$SENHA" \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$PASTA/cert.pfx"

certmgr -add -c -p "$SENHA" My "$PASTA/cert.pfx" >/dev/null
if [ -n "$MAQUINA" ]; then
    certmgr -add -c -m -p "$SENHA" My "$PASTA/cert.pfx" >/dev/null
fi

echo "Certificado de teste instalado em CurrentUser\\My${MAQUINA:+ e LocalMachine\\My}: CN=$NOME:$CNPJ"
openssl x509 -in "$PASTA/cert.pem" -noout -fingerprint -sha1 | sed 's/://g; s/^.*=/Thumbprint: /'
