#!/usr/bin/perl
# Part of the stand-in MaxMind download server: writes a GeoLite2-City or GeoLite2-ASN database
# from networks.json with MaxMind::DB::Writer (Debian's libmaxmind-db-writer-perl).
# Usage: write-mmdb.pl EDITION NETWORKS.json OUT.mmdb
use strict;
use warnings;
use JSON::PP;
use MaxMind::DB::Writer::Tree;

my ($edition, $networks, $out) = @ARGV;
open my $in, '<:raw', $networks or die "cannot read $networks: $!";
my $list = decode_json(do { local $/; <$in> });
close $in;

my $city = $edition eq 'GeoLite2-City';
my %types = $city
    ? (city => 'map', country => 'map', subdivisions => ['array', 'map'], location => 'map', names => 'map', en => 'utf8_string',
       iso_code => 'utf8_string', latitude => 'double', longitude => 'double', accuracy_radius => 'uint16')
    : (autonomous_system_number => 'uint32', autonomous_system_organization => 'utf8_string');

my $tree = MaxMind::DB::Writer::Tree->new(
    ip_version            => 6,
    record_size           => 28,
    database_type         => $edition,
    languages             => ['en'],
    description           => { en => "$edition (stand-in)" },
    alias_ipv6_to_ipv4    => 1,
    map_key_type_callback => sub { $types{ $_[0] } },
);

for my $n (@$list) {
    my $data = $city
        ? {
            country      => { iso_code => $n->{country_code}, names => { en => $n->{country} } },
            subdivisions => [ { names => { en => $n->{region} } } ],
            city         => { names => { en => $n->{city} } },
            location     => { latitude => $n->{latitude}, longitude => $n->{longitude}, accuracy_radius => $n->{accuracy} },
        }
        : { autonomous_system_number => $n->{asn}, autonomous_system_organization => $n->{organization} };
    $tree->insert_network($n->{network}, $data);
}

open my $fh, '>:raw', $out or die "cannot write $out: $!";
$tree->write_tree($fh);
close $fh;
